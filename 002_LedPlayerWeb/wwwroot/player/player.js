// LED Player: the /player page's script (ES module, no build step).
//
// The Player page imports this file and calls startPlayer({ rootId, stageId, statusId, fit,
// status, playlistId, display, displays, preview }). Each display gets its own PlayerHub
// connection, its own canvas and its own playout state; "displays=a,b" stacks them.
//
// Drawing: every frame the scene is drawn on a "band" canvas, one cabinet after another
// (TotalCabinets × CabinetWidthPx wide, CabinetHeightPx high, the same strip the scene editor
// lays items on). Tickers, panel locks, the cabinet test, the DEMO mark and brightness go on top.
// The band is then copied cabinet run by cabinet run onto the output canvas (the processing
// size), wrapped every CabinetsPerRow cabinets and skipping blind slots (CabinetGrid.SlotOf).
//
// Timing: every playlist runs from an epoch on the server clock (ms). The scene on air is
// (server now − epoch) modulo the playlist's total length, so every player handed the same
// epoch shows the same scene.
//
// Whenever this file changes, bump PlayerVersion in Components/Pages/Player.razor.cs.

// PlaybackEventType (LedPlayer.Domain.Enums): PlayerHub.LogEvent takes it as an int.
const EV = { PlaylistStart: 1, PlaylistStop: 2, SceneStart: 3, QuickActionStart: 4, QuickActionEnd: 5 };
// MediaDto.Kind as PlayerApi sends it.
const KIND = { Video: 1, Image: 2, Stream: 3, Html: 4 };
// PanelLockKind.
const LOCK = { Media: 1, Text: 2, Clock: 3, MatchTimer: 4 };

const READY_TIMEOUT_MS = 3000;   // a scene that can't load goes on air anyway after this
const CLOCK_RESYNC_MS = 5 * 60 * 1000;

let clockOffset = 0;                       // server ms − local ms (GetServerTime)
const serverNow = () => Date.now() + clockOffset;
const mediaVersion = new Map();            // media id → bump count (MediaRefreshed)
let dtoTokens = 0;
let runTokens = 0;
let quitting = false;
let holder = null;                         // hidden parent of <video> elements

// Returns at once: the Player page awaits this call through JS interop (which times out),
// while finding the display and connecting may take as long as the server needs.
export function startPlayer(opts) {
    run(opts).catch(e => console.error('LED player:', e));
}

async function run(opts) {
    const root = document.getElementById(opts.rootId);
    const stage = document.getElementById(opts.stageId);
    const statusBox = opts.status ? document.getElementById(opts.statusId) : null;
    const preview = Number(opts.preview) || 0;
    if (statusBox) { statusBox.style.display = 'block'; statusBox.style.whiteSpace = 'pre'; }

    holder = document.createElement('div');
    holder.style.cssText = 'position:absolute;left:0;top:0;width:1px;height:1px;overflow:hidden;opacity:0;pointer-events:none';
    root.appendChild(holder);

    await ensureSignalR();

    let ids = String(opts.displays || '').split(',').map(s => parseInt(s, 10)).filter(n => n > 0);
    if (!ids.length && opts.display > 0) ids = [Number(opts.display)];
    if (!ids.length) {
        // The default display: the one PlayerApi resolves for a caller without ?display.
        if (statusBox) statusBox.textContent = 'waiting for a display (setup)…';
        const p = await retry(() => getJson('/api/player/perimeter'));
        ids = [p ? p.id : 0];
    }

    const players = [];
    const layout = () => {
        let w = 1, h = 0;
        for (const p of players) { p.out.style.top = h + 'px'; w = Math.max(w, p.out.width); h += p.out.height; }
        h = Math.max(h, 1);
        stage.style.width = w + 'px';
        stage.style.height = h + 'px';
        if (opts.fit) {
            const s = Math.min(root.clientWidth / w, root.clientHeight / h);
            const x = (root.clientWidth - w * s) / 2, y = (root.clientHeight - h * s) / 2;
            stage.style.transform = `translate(${x}px,${y}px) scale(${s})`;
        } else {
            stage.style.transform = 'none';
        }
    };
    for (const id of ids) players.push(new DisplayPlayer(id, preview, stage, layout));
    window.addEventListener('resize', layout);

    const quit = reason => {
        if (quitting || preview) return;
        quitting = true;
        const id = ids[0] || 0;
        fetch(`/api/player/exit?reason=${reason}` + (id > 0 ? `&display=${id}` : ''), { method: 'POST', keepalive: true })
            .catch(() => { })
            .finally(() => { players.forEach(p => p.shutdown()); window.close(); });
    };
    for (const p of players) p.onQuit = quit;
    document.addEventListener('keydown', e => {
        if (e.ctrlKey && e.shiftKey && e.code === 'KeyQ') { e.preventDefault(); quit('shortcut'); }
    });
    // Closing the window (no reason) is logged as log.player_quit_window.
    window.addEventListener('pagehide', () => {
        if (quitting || preview) return;
        const id = ids[0] || 0;
        navigator.sendBeacon('/api/player/exit' + (id > 0 ? `?display=${id}` : ''));
    });

    const frame = () => {
        for (const p of players) { p.update(); p.draw(); }
        requestAnimationFrame(frame);
    };
    requestAnimationFrame(frame);
    // Keeps scene changes and reports going while the page isn't painted (rAF paused).
    setInterval(() => players.forEach(p => p.update()), 250);
    if (statusBox) setInterval(() => { statusBox.textContent = players.map(p => p.statusLine()).join('\n'); }, 500);

    for (const p of players) p.start(opts.playlistId);
}

class DisplayPlayer {
    constructor(id, preview, stage, layout) {
        this.id = id;
        this.preview = preview;
        this.layout = layout;
        this.per = null;
        this.perJson = '';
        this.band = document.createElement('canvas');
        this.g = this.band.getContext('2d');
        this.out = document.createElement('canvas');
        this.out.style.cssText = 'position:absolute;left:0;top:0;display:block';
        this.o = this.out.getContext('2d');
        stage.appendChild(this.out);
        this.brightness = 1;
        this.conn = null;
        this.connLabel = 'connecting';
        this.main = null;          // { dto, epoch, token, next }: the playlist on air
        this.qa = null;            // the quick action interrupting it
        this.cue = null;           // { id, dto, ready, promise }: PreloadPlaylist
        this.paused = false;
        this.pausedAt = 0;
        this.seq = 0;              // guards overlapping Load/Take/Stop
        this.qaSeq = 0;
        this.want = null;          // key of the scene that should be on air
        this.pending = null;       // { obj, run, p, since }: that scene, loading
        this.cur = null;           // scene object on air
        this.prev = null;          // scene object fading out
        this.fadeStart = 0;
        this.onAir = null;         // { run, idx, loop }
        this.prepared = new Map(); // `${dto.token}:${idx}` → scene object loading ahead
        this.tickers = new Map();
        this.locks = [];
        this.lockMedia = {};
        this.lockEls = new Map();
        this.cabinetTest = false;
        this.onQuit = () => { };
    }

    // ---------- start-up and connection ----------

    async start(playlistId) {
        this.connect();
        this.applyPerimeter(await retry(() => getJson('/api/player/perimeter' + this.q())));
        await this.connected;
        await this.loadLocks();
        if (playlistId) {
            await this.load(playlistId, serverNow());
        } else {
            // Rejoin whatever this display was playing before the page (re)opened.
            const s = await getJson('/api/player/state' + this.q()).catch(() => null);
            if (s && s.playlistId) {
                const dto = await this.fetchPlaylist(s.playlistId);
                if (dto && !this.main && !this.qa) {
                    this.main = this.run(dto, s.epochMs ?? serverNow());
                    if (s.paused) { this.paused = true; this.pausedAt = serverNow(); }
                }
            }
        }
    }

    connect() {
        const c = this.conn = new signalR.HubConnectionBuilder()
            .withUrl('/hubs/player')
            .withAutomaticReconnect({ nextRetryDelayInMilliseconds: () => 2000 })
            .configureLogging(signalR.LogLevel.Warning)
            .build();

        c.on('LoadPlaylist', (id, epochMs) => this.load(id, epochMs));
        c.on('PreloadPlaylist', id => this.preload(id));
        c.on('TakePlaylist', epochMs => this.take(epochMs));
        c.on('TriggerQuickAction', (id, epochMs) => this.triggerQa(id, epochMs));
        c.on('EndQuickAction', () => this.endQa());
        c.on('Pause', () => this.pause());
        c.on('Resume', () => this.resume());
        c.on('Stop', () => this.stop());
        c.on('SetBrightness', v => { this.brightness = clamp01(v); });
        c.on('ShowTicker', (id, text, speed, segmentIndex, pauseUnder) => this.showTicker(id, text, speed, segmentIndex, pauseUnder));
        c.on('HideTicker', id => { this.tickers.delete(id); });
        c.on('HideAllTickers', () => this.tickers.clear());
        c.on('ShowCabinetTest', () => { this.cabinetTest = true; });
        c.on('HideCabinetTest', () => { this.cabinetTest = false; });
        c.on('LocksChanged', () => this.loadLocks());
        c.on('PlaylistChanged', id => this.refresh(d => d.id === id));
        c.on('SceneChanged', sceneId => this.refresh(d => d.scenes.some(s => s.id === sceneId)));
        c.on('MediaRefreshed', id => this.mediaRefreshed(id));
        c.on('Quit', () => this.onQuit('command'));

        c.onreconnecting(() => { this.connLabel = 'reconnecting'; });
        c.onreconnected(() => this.onConnected().catch(() => { }));
        c.onclose(() => {
            this.connLabel = 'offline';
            if (!quitting) setTimeout(() => this.open(), 2000);
        });
        this.connected = this.open();
    }

    async open() {
        while (!quitting) {
            try {
                if (this.conn.state === signalR.HubConnectionState.Disconnected) await this.conn.start();
                await this.onConnected();
                return;
            } catch {
                this.connLabel = 'offline';
                await sleep(2000);
            }
        }
    }

    async onConnected() {
        this.connLabel = 'online';
        await this.conn.invoke(this.preview ? 'RegisterAsPreview' : 'RegisterAsPlayer', this.id);
        await this.syncClock();
        // The hub forgot this display's state and cue when the old connection dropped.
        // (Nothing on air: say nothing, or a rejoin's /api/player/state would be wiped first.)
        if (this.main || this.qa) this.report();
        if (this.cue) this.reportPreload(this.cue);
        clearInterval(this.clockTimer);
        this.clockTimer = setInterval(() => this.syncClock(), CLOCK_RESYNC_MS);
    }

    async syncClock() {
        let best = null;
        for (let i = 0; i < 3; i++) {
            try {
                const t0 = Date.now();
                const s = await this.conn.invoke('GetServerTime');
                const t1 = Date.now();
                if (!best || t1 - t0 < best.rtt) best = { rtt: t1 - t0, off: s - (t0 + t1) / 2 };
            } catch { break; }
        }
        if (best) clockOffset = best.off;
    }

    shutdown() {
        clearInterval(this.clockTimer);
        this.stopAll();
        this.conn?.stop().catch(() => { });
        this.o.fillStyle = '#000';
        this.o.fillRect(0, 0, this.out.width, this.out.height);
    }

    q() { return this.id > 0 ? `?display=${this.id}` : ''; }

    send(method, ...args) {
        if (this.conn?.state === signalR.HubConnectionState.Connected)
            this.conn.invoke(method, ...args).catch(() => { });
    }

    // Previews (the panel's iframe) report their own state and write no statistics.
    log(type, playlistId, sceneId = null, durationSec = null) {
        if (!this.preview) this.send('LogEvent', type, playlistId ?? null, sceneId, durationSec);
    }

    report() {
        this.send(this.preview ? 'ReportPreviewState' : 'ReportState', this.id, this.state());
    }

    reportPreload(c) {
        if (this.preview) return;
        this.send('ReportPreload', this.id, c && {
            playlistId: c.id,
            playlistName: c.dto?.name ?? '',
            ready: !!c.ready,
            error: c.error ?? '',
            reportedAt: new Date(serverNow()).toISOString(),
        });
    }

    // PlayerState (Hubs/PlayerState.cs); null when nothing is on air.
    state() {
        const run = this.qa || this.main;
        if (!run) return null;
        const d = run.dto;
        const a = this.onAir && this.onAir.run === run && this.onAir.idx >= 0 ? this.onAir : null;
        const scene = a ? d.scenes[a.idx] : null;
        return {
            playlistName: d.name ?? '',
            playlistIndex: a ? a.idx : 0,
            playlistSize: d.scenes.length,
            sceneName: scene?.name ?? '',
            sceneDuration: scene ? d.durs[a.idx] : 0,
            isQuickAction: !!this.qa,
            isPaused: this.paused,
            reportedAt: new Date(serverNow()).toISOString(),
            playlistId: d.id,
            epochMs: run.epoch,
            sceneId: scene?.id ?? null,
            // Left out while paused: the panel then holds the elapsed time still.
            sceneEndsAtMs: a && !this.paused
                ? run.epoch + (a.loop * d.total + d.starts[a.idx] + d.durs[a.idx]) * 1000 : null,
        };
    }

    // ---------- content ----------

    async fetchPlaylist(id) {
        const d = await getJson(`/api/player/playlist/${id}` + this.q()).catch(() => null);
        if (!d) return null;
        d.token = ++dtoTokens;
        d.scenes = (d.items || []).slice().sort((a, b) => a.order - b.order).map(i => i.scene);
        d.durs = d.scenes.map(s => Math.max(1, s.durationSeconds || 0));
        d.starts = [];
        let t = 0;
        for (const x of d.durs) { d.starts.push(t); t += x; }
        d.total = t;
        this.applyPerimeter(d.perimeter);
        this.setLocks(d.locks, d.media);
        return d;
    }

    run(dto, epoch) {
        return { dto, epoch: Number(epoch) || serverNow(), token: ++runTokens, next: null };
    }

    async loadLocks() {
        const r = await getJson('/api/player/locks' + this.q()).catch(() => null);
        if (r) this.setLocks(r.locks, r.media);
    }

    setLocks(locks, media) {
        this.locks = locks || [];
        this.lockMedia = media || {};
    }

    // PlaylistChanged / SceneChanged: the new copy goes on air from the next scene.
    async refresh(pred) {
        for (const r of [this.main, this.qa]) {
            if (r && pred(r.dto)) {
                const d = await this.fetchPlaylist(r.dto.id);
                if (d) r.next = d;
            }
        }
        if (this.cue?.dto && pred(this.cue.dto)) this.preload(this.cue.id);
    }

    // MediaRefreshed: new URL (cache-busted) for every element made from now on.
    mediaRefreshed(id) {
        mediaVersion.set(id, (mediaVersion.get(id) || 0) + 1);
        for (const [k, o] of this.prepared) {
            if (o.els.has(id)) { dispose(o); this.prepared.delete(k); }
        }
        const a = this.onAir;
        if (a && a.idx >= 0) this.prepare(a.run.dto, (a.idx + 1) % a.run.dto.scenes.length);
    }

    // ---------- commands ----------

    async load(id, epochMs) {
        const seq = ++this.seq;
        const dto = await this.fetchPlaylist(id);
        if (seq !== this.seq || !dto) return;
        this.endQaSilently();
        this.paused = false;
        this.main = this.run(dto, epochMs);
        this.log(EV.PlaylistStart, dto.id);
        this.update();
    }

    preload(id) {
        const c = this.cue = { id, dto: null, ready: false, error: '' };
        this.reportPreload(c);
        c.promise = (async () => {
            const dto = await this.fetchPlaylist(id);
            if (this.cue !== c) return;
            if (!dto) { c.error = 'playlist not found'; this.reportPreload(c); return; }
            c.dto = dto;
            if (dto.scenes.length) await this.prepare(dto, 0).whenReady;
            if (this.cue !== c) return;
            c.ready = true;
            this.reportPreload(c);
        })();
    }

    async take(epochMs) {
        const c = this.cue;
        if (!c) return;
        const seq = ++this.seq;
        if (!c.dto) await c.promise;
        if (seq !== this.seq || !c.dto) return;
        this.cue = null;
        this.reportPreload(null);
        this.endQaSilently();
        this.paused = false;
        // Scene 0 was prepared by the cue: the take swaps it in without a black frame.
        this.main = this.run(c.dto, epochMs);
        this.log(EV.PlaylistStart, c.dto.id);
        this.update();
    }

    async triggerQa(id, epochMs) {
        const seq = ++this.qaSeq;
        const dto = await this.fetchPlaylist(id);
        if (seq !== this.qaSeq || !dto) return;
        if (this.paused) this.resume();
        this.endQaSilently();
        this.qa = this.run(dto, epochMs);
        this.log(EV.QuickActionStart, dto.id);
        this.update();
    }

    // The playlist underneath kept its epoch, so it comes back where it would be by now.
    endQa() {
        if (!this.qa) return;
        this.endQaSilently();
        this.paused = false;
        this.update();
        if (!this.main) this.report();
    }

    endQaSilently() {
        if (!this.qa) return;
        this.log(EV.QuickActionEnd, this.qa.dto.id);
        this.qa = null;
        this.qaSeq++;
    }

    pause() {
        if (this.paused || !(this.qa || this.main)) return;
        this.paused = true;
        this.pausedAt = serverNow();
        for (const o of [this.cur, this.prev]) playAll(o, false);
        this.report();
    }

    resume() {
        if (!this.paused) return;
        const run = this.qa || this.main;
        if (run) run.epoch += serverNow() - this.pausedAt;
        this.paused = false;
        playAll(this.cur, true);
        this.report();
    }

    stop() {
        this.seq++;
        if (this.qa) this.endQaSilently();
        if (this.main) this.log(EV.PlaylistStop, this.main.dto.id);
        this.main = null;
        this.paused = false;
        this.stopAll();
        this.report();
    }

    stopAll() {
        for (const o of [this.cur, this.prev, this.pending?.obj]) dispose(o);
        this.cur = this.prev = this.pending = this.onAir = this.want = null;
    }

    showTicker(id, text, speed, segmentIndex, pauseUnder) {
        const old = this.tickers.get(id);
        // The panel re-sends the active tickers after every play: keep their scroll going.
        const same = old && old.text === text && old.speed === speed && old.seg === segmentIndex && old.pauseUnder === pauseUnder;
        this.tickers.set(id, same ? old : {
            text: text ?? '', speed: speed > 0 ? speed : 120, seg: segmentIndex, pauseUnder: !!pauseUnder,
            t0: performance.now(), snap: null,
        });
    }

    // ---------- scenes ----------

    pos(run) {
        const d = run.dto;
        if (!d.scenes.length) return { key: `${run.token}:${d.token}:empty`, idx: -1, loop: 0, off: 0 };
        const now = this.paused ? this.pausedAt : serverNow();
        const el = Math.max(0, (now - run.epoch) / 1000);
        const loop = Math.floor(el / d.total);
        const t = el - loop * d.total;
        let idx = 0;
        while (idx < d.scenes.length - 1 && t >= d.starts[idx + 1]) idx++;
        return { key: `${run.token}:${d.token}:${loop}:${idx}`, idx, loop, off: t - d.starts[idx] };
    }

    update() {
        // A quick action without "hold until taken" plays once through, then hands back.
        if (this.qa && !this.qa.dto.holdUntilTaken && (this.qa.dto.total === 0 || this.pos(this.qa).loop >= 1)) {
            this.endQa();
            return;
        }
        const run = this.qa || this.main;
        if (!run) {
            if (this.want) this.stopAll();
            return;
        }
        let p = this.pos(run);
        if (run.next && p.key !== this.want) {
            run.dto = run.next;      // edited copy: from this scene on
            run.next = null;
            p = this.pos(run);
        }
        if (p.key !== this.want) {
            this.want = p.key;
            if (this.pending) dispose(this.pending.obj);
            this.pending = { obj: p.idx >= 0 ? this.obtain(run.dto, p.idx) : null, run, p, since: performance.now() };
        }
        const pend = this.pending;
        if (pend && (!pend.obj || pend.obj.ready || performance.now() - pend.since > READY_TIMEOUT_MS)) this.activate();
    }

    // The old scene stays on screen until the new one can draw: no black frame between them.
    activate() {
        const { obj, run, p } = this.pending;
        this.pending = null;
        dispose(this.prev);
        this.prev = this.cur;
        this.cur = obj;
        this.fadeStart = performance.now();
        if (!this.fadeMs()) { dispose(this.prev); this.prev = null; }
        this.onAir = { run, idx: p.idx, loop: p.loop };
        const d = run.dto;
        let keep = null;
        if (p.idx >= 0) {
            const now = this.pos(run);
            const off = now.key === p.key ? now.off : p.off;
            if (!this.paused) startAll(obj, off);
            const left = off < 1 ? d.durs[p.idx] : Math.round((d.durs[p.idx] - off) * 10) / 10;
            this.log(EV.SceneStart, d.id, d.scenes[p.idx].id, left);
            keep = this.prepare(d, (p.idx + 1) % d.scenes.length);
        }
        this.report();
        // Drop what was loaded ahead for anything but the next scene and the cue.
        const cueKey = this.cue?.dto?.scenes.length ? `${this.cue.dto.token}:0` : null;
        for (const [k, o] of this.prepared) {
            if (o !== keep && k !== cueKey) { dispose(o); this.prepared.delete(k); }
        }
    }

    prepare(dto, idx) {
        const k = `${dto.token}:${idx}`;
        let o = this.prepared.get(k);
        if (!o) { o = makeScene(dto, idx); this.prepared.set(k, o); }
        return o;
    }

    obtain(dto, idx) {
        const k = `${dto.token}:${idx}`;
        const o = this.prepared.get(k);
        if (o) { this.prepared.delete(k); return o; }
        return makeScene(dto, idx);
    }

    fadeMs() {
        return this.per && this.per.transitionType === 'Fade' ? Math.max(0, this.per.transitionDurationMs || 0) : 0;
    }

    // ---------- geometry ----------

    applyPerimeter(per) {
        if (!per) return;
        const json = JSON.stringify(per);
        if (json === this.perJson) return;
        this.perJson = json;
        this.per = per;
        this.brightness = clamp01(per.brightness ?? 1);
        const cw = this.cw = per.cabinetWidthPx > 0 ? per.cabinetWidthPx : 192;
        const ch = this.ch = per.cabinetHeightPx > 0 ? per.cabinetHeightPx : 96;
        // A preview draws only its first cabinets, in one row.
        const n = this.n = this.preview ? Math.min(this.preview, per.totalCabinets) : per.totalCabinets;
        const cpr = this.preview ? 0 : per.cabinetsPerRow;
        const blind = new Set(this.preview ? [] : per.blindCabinets || []);
        const runs = [];
        let slot = 0, w = 0, h = 0;
        for (let i = 0; i < n; i++) {
            let dx = i * cw, dy = 0;
            if (cpr > 0) {
                while (blind.has(slot)) slot++;
                dx = (slot % cpr) * cw;
                dy = Math.floor(slot / cpr) * ch;
                slot++;
            }
            const last = runs[runs.length - 1];
            if (last && last.dx + last.w === dx && last.dy === dy) last.w += cw;
            else runs.push({ sx: i * cw, dx, dy, w: cw });
            w = Math.max(w, dx + cw);
            h = Math.max(h, dy + ch);
        }
        this.runs = runs;
        this.band.width = Math.max(1, n * cw);
        this.band.height = ch;
        this.out.width = Math.max(1, w, this.preview ? 0 : per.processingWidthPx || 0);
        this.out.height = Math.max(1, h, this.preview ? 0 : per.processingHeightPx || 0);
        for (const t of this.tickers.values()) t.snap = null;
        this.layout();
    }

    // ---------- drawing ----------

    draw() {
        if (!this.per) return;
        const g = this.g, W = this.band.width, H = this.band.height;
        g.globalAlpha = 1;
        g.fillStyle = '#000';
        g.fillRect(0, 0, W, H);

        const fade = this.fadeMs();
        const a = this.prev && fade ? Math.min(1, (performance.now() - this.fadeStart) / fade) : 1;
        if (this.prev && a < 1) this.drawScene(this.prev, 1);
        else if (this.prev) { dispose(this.prev); this.prev = null; }
        if (this.cur) this.drawScene(this.cur, a);
        g.globalAlpha = 1;

        this.drawTickers();
        this.drawLocks();
        if (this.cabinetTest) this.drawCabinetTest();
        const run = this.qa || this.main;
        if (run && run.dto.demo) this.drawDemo();
        if (this.brightness < 1) {
            g.globalAlpha = 1 - this.brightness;
            g.fillStyle = '#000';
            g.fillRect(0, 0, W, H);
            g.globalAlpha = 1;
        }

        const o = this.o;
        o.fillStyle = '#000';
        o.fillRect(0, 0, this.out.width, this.out.height);
        for (const r of this.runs) o.drawImage(this.band, r.sx, 0, r.w, H, r.dx, r.dy, r.w, H);
    }

    // Each item: `repetitions` copies side by side from offsetX; width stretched to
    // stretchWidthPx, or rounded up to whole cabinets (grid fit); height stretched to the
    // cabinet (V) or centred in it (C).
    drawScene(obj, alpha) {
        const g = this.g, cw = this.cw, ch = this.ch;
        g.globalAlpha = alpha;
        for (const { it, m, el } of obj.parts) {
            if (!drawable(el)) continue;
            const mw = m.width || el.videoWidth || el.naturalWidth;
            const mh = m.height || el.videoHeight || el.naturalHeight || ch;
            const w = it.stretchWidthPx > 0 ? it.stretchWidthPx
                : it.stretchToCabinetGrid ? Math.ceil(mw / cw) * cw : mw;
            if (!(w > 0)) continue;
            const h = it.stretchVertically ? ch : mh;
            const y = it.centerable ? (ch - h) / 2 : 0;
            const reps = Math.max(1, it.repetitions || 1);
            for (let r = 0; r < reps; r++) g.drawImage(el, (it.offsetX || 0) + r * w, y, w, h);
        }
    }

    segmentRect(index) {
        const segs = (this.per.segments || []).slice().sort((a, b) => a.order - b.order);
        const s = index >= 0 && index < segs.length ? segs[index] : null;
        return s ? [s.startCabinet * this.cw, s.cabinetCount * this.cw] : [0, this.band.width];
    }

    // Scrolling right to left at `speed` px/s over one segment (or the whole band).
    // "Pause under": the content beneath holds the frame it showed when the ticker came up.
    drawTickers() {
        const g = this.g, ch = this.ch;
        for (const t of this.tickers.values()) {
            const [x, w] = this.segmentRect(t.seg);
            if (w <= 0) continue;
            if (t.pauseUnder && !t.snap) {
                t.snap = document.createElement('canvas');
                t.snap.width = w; t.snap.height = ch;
                t.snap.getContext('2d').drawImage(this.band, x, 0, w, ch, 0, 0, w, ch);
            }
            g.save();
            g.beginPath(); g.rect(x, 0, w, ch); g.clip();
            if (t.snap) g.drawImage(t.snap, x, 0);
            g.font = `bold ${Math.round(ch * 0.7)}px Arial, sans-serif`;
            g.textBaseline = 'middle';
            g.textAlign = 'left';
            const tw = g.measureText(t.text).width;
            const travel = (performance.now() - t.t0) / 1000 * t.speed;
            const tx = x + w - (travel % (w + tw));
            g.lineWidth = Math.max(2, ch * 0.06);
            g.strokeStyle = '#000';
            g.strokeText(t.text, tx, ch / 2);
            g.fillStyle = '#fff';
            g.fillText(t.text, tx, ch / 2);
            g.restore();
        }
    }

    drawLocks() {
        const g = this.g, cw = this.cw, ch = this.ch;
        const used = new Set();
        for (const l of this.locks) {
            const x = l.startCabinet * cw, w = l.cabinetCount * cw;
            const bg = l.bgColor || '#000', fg = l.textColor || '#fff';
            if (l.kind === LOCK.Media) {
                g.fillStyle = '#000';
                g.fillRect(x, 0, w, ch);
                const m = l.mediaAssetId != null ? this.lockMedia[l.mediaAssetId] : null;
                if (!m) continue;
                const k = `${m.id}:${mediaVersion.get(m.id) || 0}`;
                let el = this.lockEls.get(k);
                if (!el && (el = mediaEl(m))) {
                    this.lockEls.set(k, el);
                    if (el.play) el.play().catch(() => { });
                }
                used.add(k);
                if (drawable(el)) g.drawImage(el, x, 0, w, ch);
            } else if (l.kind === LOCK.Text) {
                fitText(g, l.text || '', x, w, ch, l.fontSizePct, fg, bg);
            } else if (l.kind === LOCK.Clock) {
                fitText(g, clockText(l.clockFormat), x, w, ch, l.fontSizePct, fg, bg);
            } else if (l.kind === LOCK.MatchTimer) {
                fitText(g, matchText(l), x, w, ch, l.fontSizePct, fg, bg);
            }
        }
        for (const [k, el] of this.lockEls) {
            if (!used.has(k)) { disposeEl(el); this.lockEls.delete(k); }
        }
    }

    // Every cabinet numbered from 1, coloured by segment, alternating shade.
    drawCabinetTest() {
        const g = this.g, cw = this.cw, ch = this.ch;
        const segs = (this.per.segments || []).slice().sort((a, b) => a.order - b.order);
        for (let i = 0; i < this.n; i++) {
            const si = Math.max(0, segs.findIndex(s => i >= s.startCabinet && i < s.startCabinet + s.cabinetCount));
            g.fillStyle = `hsl(${(si * 67) % 360}, 80%, ${i % 2 ? 35 : 50}%)`;
            g.fillRect(i * cw, 0, cw, ch);
            g.strokeStyle = '#fff';
            g.lineWidth = 2;
            g.strokeRect(i * cw + 1, 1, cw - 2, ch - 2);
            fitText(g, String(i + 1), i * cw, cw, ch, 60, '#fff', null);
        }
    }

    // On every other cabinet, so it reads whole wherever the cabinets are wired.
    drawDemo() {
        const g = this.g;
        g.save();
        g.globalAlpha = 0.55;
        for (let i = 0; i < this.n; i += 2) fitText(g, 'DEMO', i * this.cw, this.cw, this.ch, 60, '#fff', null);
        g.restore();
    }

    statusLine() {
        const run = this.qa || this.main;
        let s = `#${this.id}${this.preview ? ' preview' : ''} · ${this.connLabel}`;
        if (!this.per) return s + ' · no display';
        if (run) {
            const st = this.state();
            s += ` · ${st.playlistName}`;
            if (st.sceneName || st.playlistSize) s += ` · ${st.playlistIndex + 1}/${st.playlistSize} ${st.sceneName}`;
            if (st.sceneEndsAtMs) s += ` · ${Math.max(0, Math.ceil((st.sceneEndsAtMs - serverNow()) / 1000))}s`;
            if (this.paused) s += ' · PAUSED';
            if (this.qa) s += ' · QUICK ACTION';
            if (run.dto.demo) s += ' · DEMO';
        } else {
            s += ' · stopped';
        }
        if (this.cue) s += ` · cued: ${this.cue.dto?.name ?? '#' + this.cue.id}${this.cue.ready ? '' : ' (loading)'}`;
        return s;
    }
}

// ---------- media elements ----------

function mediaUrl(m) {
    if (!m.file) return null;
    const v = mediaVersion.get(m.id);
    return '/media/' + m.file.split('/').map(encodeURIComponent).join('/') + (v ? `?v=${v}` : '');
}

// Videos muted and looping; live streams from their URL; images, GIFs and rendered HTML as images.
function mediaEl(m) {
    if (m.kind === KIND.Video || m.kind === KIND.Stream) {
        const src = m.kind === KIND.Stream ? m.streamUrl : mediaUrl(m);
        if (!src) return null;
        const v = document.createElement('video');
        v.muted = true;
        v.defaultMuted = true;
        v.playsInline = true;
        v.loop = m.kind === KIND.Video;
        v.preload = 'auto';
        v.src = src;
        holder.appendChild(v);
        return v;
    }
    if (m.kind === KIND.Image || m.kind === KIND.Html) {
        const src = mediaUrl(m);
        if (!src) return null;
        const img = new Image();
        img.src = src;
        return img;
    }
    return null;
}

// One element per media id in a scene; repetitions and repeated items share it.
function makeScene(dto, idx) {
    const scene = dto.scenes[idx];
    const els = new Map();
    const parts = [];
    for (const it of (scene.items || []).slice().sort((a, b) => a.order - b.order)) {
        const m = dto.media && dto.media[it.mediaAssetId];
        if (!m) continue;                       // not normalized / not in the DTO: skipped
        let el = els.get(m.id);
        if (!el) {
            el = mediaEl(m);
            if (!el) continue;
            els.set(m.id, el);
        }
        parts.push({ it, m, el });
    }
    const obj = { scene, parts, els, ready: false };
    obj.whenReady = Promise.race([Promise.all([...els.values()].map(loaded)), sleep(READY_TIMEOUT_MS)])
        .then(() => { obj.ready = true; });
    return obj;
}

function loaded(el) {
    return new Promise(ok => {
        if (drawable(el)) return ok();
        const ev = el instanceof HTMLVideoElement ? 'loadeddata' : 'load';
        el.addEventListener(ev, ok, { once: true });
        el.addEventListener('error', ok, { once: true });
    });
}

function drawable(el) {
    if (!el) return false;
    return el instanceof HTMLVideoElement ? el.readyState >= 2 && el.videoWidth > 0 : el.complete && el.naturalWidth > 0;
}

function startAll(obj, offsetSec) {
    if (!obj) return;
    for (const el of obj.els.values()) {
        if (!(el instanceof HTMLVideoElement)) continue;
        if (el.loop && offsetSec > 0.3 && el.duration > 0 && isFinite(el.duration)) el.currentTime = offsetSec % el.duration;
        el.play().catch(() => { });
    }
}

function playAll(obj, play) {
    if (!obj) return;
    for (const el of obj.els.values()) {
        if (el instanceof HTMLVideoElement) play ? el.play().catch(() => { }) : el.pause();
    }
}

function dispose(obj) {
    if (obj) for (const el of obj.els.values()) disposeEl(el);
}

function disposeEl(el) {
    if (!(el instanceof HTMLVideoElement)) return;
    el.pause();
    el.removeAttribute('src');
    el.load();
    el.remove();
}

// ---------- lock text ----------

function fitText(g, text, x, w, h, pct, color, bg) {
    if (bg) { g.fillStyle = bg; g.fillRect(x, 0, w, h); }
    let size = h * (pct > 0 ? pct : 70) / 100;
    g.font = `bold ${size}px Arial, sans-serif`;
    const tw = g.measureText(text).width;
    if (tw > w * 0.95) { size *= w * 0.95 / tw; g.font = `bold ${size}px Arial, sans-serif`; }
    g.fillStyle = color;
    g.textAlign = 'center';
    g.textBaseline = 'middle';
    g.fillText(text, x + w / 2, h / 2);
}

const pad2 = n => String(n).padStart(2, '0');

// The panel's formats: HH:mm, HH:mm:ss, mm:ss (local time, as the panel shows it).
function clockText(format) {
    const d = new Date();
    return (format || 'HH:mm').replace(/HH|mm|ss/g, t =>
        pad2(t === 'HH' ? d.getHours() : t === 'mm' ? d.getMinutes() : d.getSeconds()));
}

// As Home.MatchDisplay: accumulated + running seconds, counted up from or down to the start.
function matchText(l) {
    let total = l.matchAccumulatedSeconds || 0;
    if (l.matchRunningSince) total += Math.max(0, Math.floor((serverNow() - Date.parse(l.matchRunningSince)) / 1000));
    const start = l.matchStartSeconds || 0;
    const show = Math.max(0, l.matchDirection === 1 ? start - total : start + total);
    return `${pad2(Math.floor(show / 60))}:${pad2(show % 60)}`;
}

// ---------- helpers ----------

const sleep = ms => new Promise(r => setTimeout(r, ms));
const clamp01 = v => Math.min(1, Math.max(0, Number(v) || 0));

async function getJson(url) {
    const r = await fetch(url, { cache: 'no-store' });
    if (r.status === 404) return null;
    if (!r.ok) throw new Error(`${url}: HTTP ${r.status}`);
    return r.json();
}

// Until it answers with something (no display configured yet → keep asking).
async function retry(fn) {
    for (; ;) {
        const v = await fn().catch(() => null);
        if (v) return v;
        await sleep(5000);
    }
}

// App.razor loads /lib/signalr/signalr.min.js on every page; load it here if it isn't there.
function ensureSignalR() {
    if (window.signalR) return Promise.resolve();
    return new Promise((ok, fail) => {
        const s = document.createElement('script');
        s.src = '/lib/signalr/signalr.min.js';
        s.onload = ok;
        s.onerror = fail;
        document.head.appendChild(s);
    });
}
