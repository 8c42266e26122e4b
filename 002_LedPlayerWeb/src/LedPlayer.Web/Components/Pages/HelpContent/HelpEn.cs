/*
 * Renders a fixed English help page of twenty-one numbered sections that walks an operator through
 * setting up, running and maintaining the LED player. One render override emits each section as
 * one block of static markup, in reading order, so the component holds no state, takes no
 * parameters and renders the same output every time. The section numbers in the headings and the
 * cross-references between sections ("see section 6") are typed into the text by hand. The figures
 * quoted for readers, such as port 5216, timeouts, size limits and prices, are string literals and
 * are not read from the running application or its settings.
 */
namespace LedPlayer.Web.Components.Pages.HelpContent;

/// <summary>
/// Derives from ComponentBase and overrides only BuildRenderTree. It has no parameters, injected
/// services, fields or lifecycle overrides, so it can be placed as a child component in any Razor
/// markup and needs nothing from its parent. Its output never varies, so any re-render produces the
/// same frame list as the first one. Diffing then finds nothing to change, and the cost of a
/// re-render is only rebuilding twenty-one markup frames.
/// </summary>
public class HelpEn : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// Writes the page as twenty-one AddMarkupContent calls, one per section, in the order readers
    /// see them. Each call passes a raw HTML string that becomes a single markup frame. The
    /// renderer inserts that string as-is and does not build element frames for its contents, so
    /// nothing inside a section can carry event handlers, bindings or child components. Sequence
    /// numbers run from 0 to 20 in source order. Keep them unique constant literals, because the
    /// renderer matches frames across renders by sequence number. A new section appended at the end
    /// would take 21.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Section 1 (anchor id kurulum) covers the Field Template page. The argument is a verbatim
        // literal, so each doubled quote, as in class=""mb-4"", reaches the browser as one quote
        // character. The line breaks and leading spaces are also emitted as written; HTML
        // collapses that whitespace, so the indentation changes nothing on screen. Each section id
        // can be the target of a URL fragment such as #kurulum, so renaming an id breaks any link
        // that jumps to it. The blank lines after </section>, inside the closing quote, become
        // whitespace text between sections.
        __builder.AddMarkupContent(0, @"<section id=""kurulum"" class=""mb-4""><h3>1. Initial setup (Field Template)</h3>
    <p>Everything starts with the field template: the pixel size of an LED cabinet and how many cabinets sit on each side of the field. Media is prepared to fit this size.</p>
    <ol><li>Open <strong>Field Template</strong> from the top menu. If there is no template yet, click <strong>Create template</strong>.</li>
        <li><strong>General</strong> card: template name, sport, <strong>Render mode</strong> (Continuous = single-row band, New Line = wraps to the next row), <strong>Target FPS</strong> (usually 50), <strong>Transition effect</strong> (Fade = smooth transition, Cut = instant) and the transition <strong>Duration (ms)</strong> (100–1000 recommended, 0 = instant).</li>
        <li><strong>Cabinet</strong> card: <strong>Cabinet width</strong> and <strong>Cabinet height</strong> (px, e.g. 192 × 96), and optionally the pixel pitch (mm).</li>
        <li><strong>Edges (1-4)</strong>: add up to 4 edges with <strong>+ Edge</strong>. Each row has a label, a <strong>Position</strong> (Front long – camera side, Back long, Left short, Right short) and a <strong>Cabinet count</strong>. <strong>Field View</strong> draws the layout instantly with colored strips; the total cabinet count and band width are shown below it.</li>
        <li><strong>Render Resolution</strong>: cabinets per row (0 = automatic, based on the screen) — you can fill it in with <strong>Auto-calculate</strong>. If the sender map has grid positions without a real cabinet (e.g. rows of different length mapped as 20 per row), list them under <strong>Blind cabinets</strong> (1-based, e.g. <em>19-20, 60</em>) or click the slots in the <strong>Output grid</strong>; content then flows over the real cabinets only and blind slots stay black.</li>
        <li>Click <strong>Save</strong> at the bottom. After saving, the <strong>Cabinet Matrix</strong> (total cabinets / resolution / estimated bandwidth), <strong>Start module order test</strong> and <strong>Player output map (pixel mapping)</strong> appear.</li></ol>
    <div class=""alert alert-info small""><strong>Note:</strong> If you change the cabinet size later, use the <em>Re-normalize all</em> button on the Media page to adapt existing uploads to the new size.
    </div></section>

");
        // Section 2 (id medya) states the upload limits as fixed text: 500 MB per file and a
        // listed set of video and image formats. These are not taken from the upload code, so if
        // those limits change elsewhere this paragraph stays out of date until edited. The
        // Auto-fit rule is explained in words. For example, with 192-pixel cabinets, a clip 500
        // pixels wide after height scaling is about 2.6 cabinets wide and rounds to 3, giving 576
        // pixels. The "·" separators are literal Unicode characters in the string.
        __builder.AddMarkupContent(1, @"<section id=""medya"" class=""mb-4""><h3>2. Uploading media</h3>
    <p>On the <strong>Media</strong> page, click <strong>Upload</strong>, then drag and drop or select your files. Video: MP4, MOV, AVI, MKV, WebM · Image: JPG, PNG, BMP, GIF. Up to 500 MB per file; multi-select is supported.</p>
    <ul><li><strong>Auto-fit to panel size</strong> (on by default): the height is scaled to one cabinet height and the width is rounded to the nearest cabinet multiple. Keep it on for ad content.</li>
        <li>When it is off, the original size is kept (the card shows an <em>original</em> label) — for content specially designed to span several panels.</li>
        <li>If you upload the same file again, no new copy is created; the summary line says ""already in the library"".</li></ul>
    <p>Files are prepared in the background (conversion to H.264 + thumbnail). The <strong>Preparing media</strong> card at the top shows ""x ready · y preparing""; once it says <strong>All media ready</strong>, the media can be used. Each card shows the size, duration and ""N cabinets wide"", plus <strong>Re-normalize</strong> and <strong>Delete</strong> buttons. The search box and the ALL / VIDEO / IMAGE / LIVE / HTML filters at the top narrow down the list.</p>
    <p class=""small text-muted""><strong>Add live stream</strong>: adds the live feed from the control room (MediaMTX WHEP or an http video address) as media; it is placed in a scene like any other media.</p></section>

");
        // Section 3 (id sahne) documents the Scenes page: the duration rule where 0 means manual
        // advance, pinning, proportional fill and the table's flag letters C, V and G. Section
        // 21's answers for empty cabinets and a wandering sponsor point back to the G flag, PIN,
        // Fill free space and Re-layout by those exact labels. Renaming any of them therefore
        // needs both passages updated. The characters ✓, −, ↑ and ↓ sit directly in the C# string,
        // so the source file must be saved in an encoding such as UTF-8 to keep them intact.
        __builder.AddMarkupContent(2, @"<section id=""sahne"" class=""mb-4""><h3>3. Creating a scene</h3>
    <p>A <strong>scene</strong> = a set of media playing at the same time along the LED band. It has a fixed duration (e.g. 15 s); videos shorter than that loop within it.</p>
    <p>The Scenes page has three parts: the <strong>scene list</strong> on the left (filter box, a red <em>ON AIR</em> dot on the scene that is live), the <strong>editor</strong> in the middle, and the <strong>Add Media</strong> panel on the right (open by default).</p>
    <ol><li>Click <strong>+ New</strong> at the top left. Enter the name and the <strong>DURATION</strong> in the header (seconds; <strong>0 = manual</strong>, plays until you advance), then click <strong>Save</strong>. An unsaved name/duration is shown with an orange <em>unsaved</em> badge.</li>
        <li>In the right panel, click the <strong>+</strong> next to a media item: the clip is added at the <strong>next free cabinet</strong>. Each media item has a fit label: <em>✓ fits</em>, <em>width!</em> or <em>height!</em>. The −/+ counter in the panel sets how many times the clip is repeated side by side.</li>
        <li><strong>Pinning (PIN)</strong>: if you want a sponsor to always stay in the same place, click <strong>PIN</strong> on its row. The row becomes <em>PINNED</em>; you set the range by entering the <strong>START CAB</strong> and the end cabinet, and the clip is stretched over that range. The repeat count is not used on a pinned row; bulk delete skips pinned rows.</li>
        <li><strong>Fill in sequence</strong>: click the thumbnails in order (1, 2, 3… badges appear), then with <strong>Fill exactly (proportional)</strong> on, click <strong>Fill free space</strong>. All free space around the pinned clips is filled proportionally and completely with the clips you selected (existing non-pinned clips are replaced).</li>
        <li>The status line shows <strong>Layout is up to date</strong> or a ""N panels left empty"" warning; <strong>Re-layout</strong> rebuilds the layout from scratch.</li>
        <li><strong>Field Preview</strong>: edge strips, orange <em>pinned zone</em>s, colored clip bars and what percentage of the band is filled. Clicking a bar takes you to the matching row.</li></ol>
    <ul><li>Table columns: <strong>Media</strong>, <strong>START CAB</strong>, <strong>RANGE</strong>, <strong>REP</strong>, <strong>FLAGS</strong> (C = center, V = vertical stretch, G = fit to the cabinet grid), <strong>PIN · ACTIONS</strong>. Rows are reordered by dragging or with ↑/↓.</li>
        <li>Adding, deleting, reordering, pinning, repeat and fill are <strong>saved instantly</strong>. <strong>Save</strong> is only for the name and duration.</li>
        <li><strong>Clone</strong> copies the scene — the fastest way to create variations with the same layout, changing only the sponsor.</li>
        <li>Editing a scene that is on air does not interrupt playback; a red <strong>ON AIR</strong> strip appears and the change reaches the screen on that scene's next round.</li></ul></section>

");
        // Section 4 (id playlist) refers to Quick Action as "section 6". That section is the sixth
        // call (sequence 5), so inserting or moving any earlier section shifts this reference and
        // it must be renumbered by hand. The live-editing rules quote fixed thresholds: the next
        // scene locks when fewer than 5 s remain, and a red warning appears below 45 min of
        // remaining content. Worked against the text: twelve 15 s scenes give 180 s of content.
        // That is far under 45 min, so the warning would show, while the save still goes through.
        __builder.AddMarkupContent(3, @"<section id=""playlist"" class=""mb-4""><h3>4. Building a playlist</h3>
    <p>A playlist = scenes played in order. When it reaches the end, it loops back to the start. The page has the same three-part layout as scenes: the list on the left, the editor in the middle and the <strong>Add Scene</strong> panel on the right.</p>
    <ol><li>Click <strong>+ New</strong> and enter a name.</li>
        <li>Optional flags:
            <ul><li><strong>Shortcut button</strong>: appears as a quick button on the Dashboard.</li>
                <li><strong>Quick Action</strong>: interrupts the active playlist, plays, then returns (for goal/penalty — see section 6). When ticked, the <strong>Hold until taken off air</strong> option opens.</li></ul></li>
        <li>If either flag is ticked, <strong>Color</strong> opens: pick one of 8 colors or the default. The button on the Dashboard is painted in this color; give sponsors/situations their own colors so you can find the right button at a glance during a match.</li>
        <li>Click <strong>Save</strong> for the name, flags and color.</li>
        <li>In the <strong>Add Scene</strong> panel, a scene's <strong>+</strong> adds it to the end of the list; if you drag a scene and drop it on a row, it goes in front of that row. Scenes already in the list carry an <em>In list</em> label.</li>
        <li>Arrange rows by dragging or with ↑/↓/×. Adding, deleting and reordering scenes are <strong>saved instantly</strong>. The <strong>Edit</strong> link on a row opens the scene.</li></ol>
    <p>The <strong>RUNNING ORDER</strong> strip above the table shows the scenes in proportion to their durations and gives the total duration; clicking a segment takes you to that row.</p>
    <p class=""small text-muted"">On the Dashboard, shortcut buttons are laid out 3 per row; each button's badge shows the number of scenes in the playlist (e.g. <em>12 SCN</em>). Long names are not truncated; the text shrinks and wraps onto two lines.</p>
    <h3 class=""h6 mt-3"">Editing a live playlist</h3>
    <p>You can edit a playlist that is on air <strong>without stopping it</strong>: add or delete scenes, or change their order or duration. The player does not restart; changes go on air <strong>from the next scene</strong>.</p>
    <ul><li>A red <strong>ON AIR</strong> strip appears on the playlist page: the scene on screen, the time left until the next transition and the <strong>content left</strong> until the end of the list.</li>
        <li>For safety, only the <strong>scene on screen</strong> (🔒) is locked, plus the <strong>next scene</strong> if less than 5 s remain before the transition. Rows that have already played are not locked — when the list loops back, they play in their corrected form.</li>
        <li>Even if you change the duration of the scene on screen, that scene is not cut short; it completes its planned duration. If you delete the scene on screen, it also finishes its duration, then the list continues in its new order.</li>
        <li>If the remaining content does not fill a half (45 min), a red warning appears; the save still goes through, and the list loops back when it reaches the end.</li>
        <li>An empty list is not put on air (so the screen does not go black). Changes made while a Quick Action is on air are applied when the Quick Action ends.</li></ul></section>

");
        __builder.AddMarkupContent(4, @"<section id=""oynatma"" class=""mb-4""><h3>5. Playback + control</h3>
    <p>The player runs as a full-screen (kiosk) window on the monitor connected to the LED processor. The Dashboard has four tabs: <strong>Dashboard</strong>, <strong>Playlists</strong>, <strong>Ticker</strong>, <strong>Events</strong>.</p>
    <ul><li><strong>Opening the player</strong>: click <strong>▶ Open Player</strong> in the header of the preview card and choose the monitor the player should open on. On a single-monitor computer a <em>Second monitor required</em> warning appears. You can close the player at any time with <kbd>Ctrl</kbd>+<kbd>Shift</kbd>+<kbd>Q</kbd> or with <strong>■ Close Player</strong>. The badge in the header shows the <em>On air</em> / <em>Offline</em> status.</li>
        <li><strong>Playing a playlist</strong>: on the <strong>Playlists</strong> tab (sub-tabs: Other, Shortcut, Quick Action, All) each row has two buttons:
            <ul><li><strong>⏱ Cue</strong>: the clips are loaded into a hidden layer; the <em>Cued</em> strip on the preview card goes <em>Loading... → Ready</em>, and you switch instantly with <strong>▶ Take to air</strong>.</li>
                <li><strong>▶ Play</strong>: plays right away; once the clips are ready it switches without a black frame.</li></ul>
            Shortcut buttons also play immediately when clicked.</li>
        <li><strong>Console</strong> (below the preview card): <strong>Stop</strong> (asks for confirmation), <strong>Resume</strong> (continues if paused, otherwise restarts the last playlist) and <strong>Pause</strong>. Next to them: the playlist name, the status (Playing / Paused / Stopped), the scene on screen, ""i / n scenes"", the progress and the playlist's <strong>TOTAL</strong> duration.</li>
        <li>If you press play while the player is closed, a <em>Player is not running!</em> warning appears (you can open the player from it); the command is still sent and plays in the preview.</li>
        <li><strong>Zonal brightness</strong>: 5–100%; applies a filter to the player's render layer (it does not change the actual panel current).</li>
        <li><strong>Transition effect</strong>: Fade or Cut from the Field Template, duration in ms.</li>
        <li><strong>Preview</strong>: the preview box is a real mini player and shows the <strong>first 10 panels</strong> of the band (the rest are not drawn, for performance). It turns on/off by itself: <strong>off while a real player is connected</strong> (the content is already visible on the LED, so the preview does not compete with the broadcast for resources), <strong>on when there is no player</strong>. You can toggle it manually with the <strong>Preview</strong> button; if you turn it on while the player is open, a load warning appears.</li>
        <li><strong>Window layout</strong>: drag panels to rearrange them, double each panel's height and width or return it to normal, and hide panels you don't use with the eye icon; the order of Quick Action and shortcut buttons can also be changed with arrows in this mode. Save with <strong>Done</strong>, go back to the default with <strong>Reset</strong>. The layout is stored in that browser (a tablet and a PC can keep different layouts).</li>
        <li><strong>Control from the same network</strong>: you can also open the Dashboard from any PC, tablet or phone on the same network. Type <code>http://&lt;server-IP&gt;:5216</code> in the browser.</li></ul>
    <div class=""alert alert-info small""><strong>Network access:</strong> During installation, an optional <em>Firewall</em> option is offered that adds the port used by the application (TCP 5216) to Windows Firewall. If nothing else on the network blocks it, this option lets devices on the same network connect to the Dashboard and the player. If it was skipped during installation, it can be added later with the <code>netsh</code> command in the README.
        <br><strong>Finding the server IP:</strong> the address is different on every network — do not copy an example address. On the server PC, the <strong>Mobile remote</strong> → <strong>This machine's network addresses</strong> card lists ready-to-use URLs; or run <code>ipconfig</code> and take the <em>IPv4 Address</em> of the adapter connected to the LAN. A player on another PC then opens <code>http://&lt;server-IP&gt;:5216/player</code>. Give the server a fixed IP (or a DHCP reservation on the router); if its address changes, the player and the Dashboard lose the connection until the URL is updated.
    </div></section>

");
        // Section 6 (id qa) names the four default Quick Actions (GOAL, PENALTY, VAR, RED CARD).
        // It also states that the defaults are added only on first setup and come back only when
        // all Quick Actions are deleted. Both facts live only in this text, so a change to the
        // default set or to that seeding rule leaves the paragraph wrong until it is rewritten.
        // Section 4 points here for the Quick Action flag, and section 15 repeats that Quick
        // Actions can be triggered from the mobile app.
        __builder.AddMarkupContent(5, @"<section id=""qa"" class=""mb-4""><h3>6. Quick Action (goal/penalty)</h3>
    <p>When something happens in the match (goal, penalty, VAR, card), this lets you instantly interrupt the ad flow, play a short piece of content, then return to the ads right where they left off.</p>
    <ol><li>Four Quick Actions come ready-made: <strong>GOAL</strong>, <strong>PENALTY</strong>, <strong>VAR</strong>, <strong>RED CARD</strong>. They come empty — you open them on the Playlists page and add their scenes yourself (usually short 5–15 s content).</li>
        <li>To add your own QA, create a new playlist and tick <strong>Quick Action</strong>. Optionally also tick <strong>Hold until taken off air</strong>: instead of playing once and returning, the content loops until you take it off (e.g. at half-time).</li>
        <li>In the <strong>Quick Actions</strong> card on the Dashboard, the first QA is a large green button and the others are red buttons (or the playlist's color, if you gave it one). It can also be triggered with <strong>▶ QA</strong> on the <strong>Playlists</strong> tab → <strong>Quick Action</strong> sub-tab.</li>
        <li>When clicked, the current broadcast is interrupted, the QA plays, and when it ends the previous playlist continues <strong>exactly where it left off</strong> (videos resume from the same frame).</li>
        <li>To end a live QA early, or to take off a QA marked <em>Hold until taken off air</em>, press the red flashing <strong>TAKE OFF AIR</strong> button at the bottom of the card.</li></ol>
    <p class=""small text-muted"">The four default QAs are added only on first setup; if you later delete them or add your own QAs, they are left alone (if you delete them all, the defaults come back). QAs can also be triggered from the tablet/phone app.</p></section>

");
        // Section 7 (id sabit) lists the four lock kinds (Media, Text, Clock, Match Timer) and the
        // clock patterns HH:mm, HH:mm:ss and mm:ss, which are plain text here. Font size is given
        // as a percentage of cabinet height; for example, 50% of a 96-pixel cabinet is 48 pixels.
        // Section 9 sends per-second content here with "see section 7", so this block must stay
        // the seventh heading. The <kbd> element marks the Enter key as keyboard input. The "Show
        // is disabled while the player is closed" wording is repeated in section 8.
        __builder.AddMarkupContent(6, @"<section id=""sabit"" class=""mb-4""><h3>7. Fixed panels (score / logo / clock / match timer)</h3>
    <p><strong>Panel Locks</strong> page (Settings menu): ""lock"" specific cabinets with fixed content, independent of the playlist flow. Locks are always drawn on top of the playlist; the playlist continues underneath.</p>
    <ul><li><strong>Media</strong>: a photo/video plays fixed (e.g. the main sponsor logo).</li>
        <li><strong>Text</strong>: score (1 - 0), team name, sponsor text. Text color, background and font size (% of cabinet height) can be set.</li>
        <li><strong>Clock</strong>: updates automatically from the system clock (HH:mm / HH:mm:ss / mm:ss).</li>
        <li><strong>Match Timer</strong>: a counter counting up or down, start value mm:ss.</li>
        <li>Specify the <strong>Start cabinet</strong> + <strong>Cabinet count</strong> and click <strong>Add</strong>. Multiple locks can be added; the <em>Active</em> checkbox in the <strong>Existing locks</strong> table applies instantly.</li></ul>
    <p>During the match, they are managed from the <strong>FIXED PANELS</strong> card on the <strong>Dashboard</strong>: type the text and press <kbd>Enter</kbd> to send it to the player instantly; for the match timer use <strong>Start</strong> / <strong>Pause</strong> / reset; put it on air with <strong>Show</strong> and remove it with <strong>Hide</strong> (<em>Show</em> is disabled while the player is closed). The ⚙ icon opens <strong>Panel Settings</strong>.</p></section>

");
        // Section 8 (id ticker) is the shortest procedural section. Its <ol> numbers its three
        // steps automatically in the browser. The section numbers in the h3 headings, by contrast,
        // are typed text: reordering the steps needs no edits, but reordering sections means
        // renumbering every heading after the change. The scope choices (All panels or one edge)
        // and the speeds (Slow, Medium, Fast) are fixed text. The ✕ and ▶ glyphs on the button
        // labels are literal characters and should match the labels the Dashboard actually shows.
        __builder.AddMarkupContent(7, @"<section id=""ticker"" class=""mb-4""><h3>8. Scrolling text (ticker)</h3>
    <p>Scrolling texts are prepared and saved on the Dashboard's <strong>Ticker</strong> tab; you can define several tickers and put whichever you want on air.</p>
    <ol><li>On the <strong>Ticker</strong> tab, click <strong>New ticker</strong>.</li>
        <li>Type the message, choose the scope (<strong>All panels</strong> or a specific edge) and the speed (Slow / Medium / Fast). Optionally tick the option to pause the video under the text.</li>
        <li>Put it on air with <strong>▶ Show</strong> and remove it with <strong>✕ Hide</strong>. It scrolls in an endless loop until you remove it.</li></ol>
    <p>In the <strong>Ticker (scrolling text)</strong> card on the Dashboard tab, each ticker has <strong>Show</strong> / <strong>Hide</strong> buttons; <strong>Edit</strong> takes you to the Ticker tab. <em>Show</em> is disabled while the player is closed.</p></section>

");
        // Section 9 (id html) shows template placeholders as {{field}}. The literal is verbatim
        // but not interpolated, so braces have no special meaning and both pairs reach the page
        // unchanged. If this string were ever turned into an interpolated $@ literal, each {{ and
        // }} would collapse to a single brace, and readers would see {field}, which is not the
        // syntax described. The 10 s minimum refresh is stated as text, and the advice to use
        // Panel Locks points back to section 7.
        __builder.AddMarkupContent(8, @"<section id=""html"" class=""mb-4""><h3>9. HTML content (live data and templates)</h3>
    <p>The <strong>HTML Content</strong> page puts a web page on the LED band: for self-updating content such as a clock, weather, news band or price list. There are three modes:</p>
    <ul><li><strong>Ready-made template</strong>: clock, countdown, announcement, news, weather, scoreboard, sponsor, price list. You fill in the template's fields and can optionally bind it to a <em>data source</em>.</li>
        <li><strong>My own HTML</strong>: an HTML + CSS body stored in the application.</li>
        <li><strong>Web address</strong>: the customer's own board/dashboard (http/https).</li></ul>
    <p>How it works: the server <strong>renders the page to a PNG</strong> in the background with a headless browser; this image appears on the Media page as a normal media item (HTML type). You add it to a scene — campaign counting, reports, watermarking and redundancy sync work exactly the same.</p>
    <ul><li><strong>Refresh</strong>: at most once every 10 s. Content that must change every second (score, match timer, clock) does not belong here but in <strong>Panel Locks</strong> (see section 7).</li>
        <li><strong>Data sources</strong> tab: JSON API, CSV, RSS feed or in-app data (time/date/active playlist). You map the fields, and the template uses them as <code>{{field}}</code>. If the network drops, drawing continues with the last successful data — the screen does not go blank.</li>
        <li>The last render time and any error are shown on the source's row.</li></ul>
    <p class=""small text-muted"">HTML content is a separate module; if it is not in your license, the page appears locked. With redundancy, rendering is done on the primary machine and the finished image goes to the backup via sync.</p></section>

");
        // Section 10 (id grafik) writes "Teams &amp; Squads" and "Generate &amp; save", because
        // the string is inserted as raw HTML and is not encoded for the page. The entity displays
        // as a single ampersand. Any new text containing & or < should be escaped the same way.
        // The font formats .woff2, .ttf and .otf sit in <code> elements. The closing note says
        // this feature shares the headless browser with section 9's HTML module, which ties the
        // two sections' requirements together.
        __builder.AddMarkupContent(9, @"<section id=""grafik"" class=""mb-4""><h3>10. Graphic generator (man of the match, goal, squad)</h3>
    <p>The <strong>Graphic Generator</strong> page combines the team badge with the player's name to produce an image ready to go on the band — ""man of the match"", ""goal"", player introductions and so on. The generated image lands in the <strong>Media</strong> library as a normal image; from there you put it into a scene, playlist or campaign.</p>
    <p><strong>First, team and squad:</strong> on the <strong>Teams &amp; Squads</strong> page, create the club, upload its badge and enter the players (number + name + position; <kbd>Enter</kbd> in the name box moves to the next player).</p>
    <ul><li><strong>Bulk badge upload</strong>: drop a whole folder of logos at once — each file becomes a team and <em>the file name is taken as the team name</em>. If a team with the same name exists, only its badge is updated.</li>
        <li>A player you leave out of the squad stays in the list but does not appear in the picker when generating graphics.</li></ul>
    <p><strong>Then, the graphic:</strong> in the Graphic Generator click ""New graphic"", then choose the template and the team:</p>
    <ol><li><strong>Template</strong>: Man of the match · Goal · Player (number + name) · Free text band.</li>
        <li><strong>Resolution</strong>: if you leave it blank, the real size of the field band is used (the ""Use band size"" button does the same). You can also enter it manually — dimensions are proportional, so the design looks the same at any size.</li>
        <li><strong>Design</strong>: color, background, letter spacing, badge size, maximum font size. If <em>Repeat count</em> is 0, the number of badges is derived from the band width.</li>
        <li><strong>Who it's for</strong>: pick a player from the squad or type free text (free text overrides the player selection).</li>
        <li><strong>Live preview</strong> refreshes on every change and is <strong>exactly the same</strong> as the image that will be generated — you can experiment without saving.</li>
        <li><strong>Generate &amp; save to library</strong>: the image is added to the media library. The <strong>Generate for all players</strong> button produces one graphic per player.</li></ol>
    <div class=""alert alert-info small""><strong>Why a preset does not store a player:</strong> a preset is a recipe for ""how this club's band looks"" and stays the same all season; the player is chosen at each generation. Generated images are <strong>frozen</strong> — a later generation does not break an earlier one, and a graphic in a playlist does not change underneath you.
    </div>
    <p><strong>Font:</strong> on the <strong>Fonts</strong> page you pick and install a family from the Google Fonts library; the files are <strong>downloaded to this machine</strong>, so the band is drawn exactly the same even without internet on match day. If the club has its own licensed font, you can also upload it manually as <code>.woff2 / .ttf / .otf</code>. Installed fonts are included in the backup.</p>
    <p class=""small text-muted"">Graphic generation uses the same headless browser as the HTML content module: Chrome or Edge must be installed on the computer.</p></section>

");
        // Section 11 (id kampanya) defines the three quota types and the five schedule statuses
        // (Behind, On track, Ahead, Not started, Ended) as text. By the rule given here, one
        // airing counts once: a 10 s clip shown on three panels at the same moment adds 10 s to an
        // airtime quota, not 30 s. Section 21's answer for a quota that does not count repeats
        // this section's conditions (ticked in the content pool, Active, date range covering
        // today, no retroactive counting). A change to those rules needs both passages updated.
        __builder.AddMarkupContent(10, @"<section id=""kampanya"" class=""mb-4""><h3>11. Sponsor and campaign management</h3>
    <p><strong>Sponsors</strong> page (Settings menu): you define the advertiser, their campaign and the campaign's content pool; the system counts every play and shows how close it is to the quota.</p>
    <ol><li>In the <strong>New advertiser</strong> card, enter the advertiser name (and optionally a contact person, e-mail, phone, notes) and click <strong>Add</strong>.</li>
        <li>On the advertiser card, <strong>Add campaign</strong>: campaign name, <strong>Starts</strong> / <strong>Ends</strong> date, <strong>Quota type</strong> and target, <strong>Active</strong> → <strong>Save</strong>. Quota type: <strong>Airtime (sec)</strong>, <strong>Play count</strong> or <strong>No quota</strong>. Even if a clip runs on several panels at the same time, one airing is counted once.</li>
        <li>On the campaign row, open the <strong>Content pool</strong> and tick the campaign's clips — each tick is saved instantly. A clip can belong to only one campaign at a time; if you tick a clip that belongs to another campaign, it is moved here.</li>
        <li>The delivery bar shows ""delivered / target (%)""; the chip next to it gives the campaign's status against its schedule: <strong>Behind</strong>, <strong>On track</strong>, <strong>Ahead</strong>, <strong>Not started</strong> or <strong>Ended</strong>. The last play time is shown too.</li></ol>
    <div class=""alert alert-info small""><strong>Important:</strong> Quota counting comes from the delivery ledger written at the MOMENT the player puts the scene on air. That is why clips must be added to the campaign's content pool <strong>before the match</strong> — there is no retroactive counting.
    </div>
    <p class=""small text-muted"">Deleting an advertiser also deletes its campaigns (clips are not deleted, only their tag is removed). Deleting a campaign keeps its delivery history as proof.</p></section>

");
        // Section 12 (id kanit) points to two report surfaces, the per-campaign Proof document and
        // the Sponsor Report page. It lists their export formats (CSV, Excel, Word, print to PDF)
        // and their time filters (Today, This Week, All Time). The quoted sentence ""your ad aired
        // this much on these dates"" uses doubled quotes because the literal is verbatim, and it
        // displays with ordinary double quotes. The closing note says that names are frozen into
        // records when they are written.
        __builder.AddMarkupContent(11, @"<section id=""kanit"" class=""mb-4""><h3>12. Proof of play and reports</h3>
    <p>To give a sponsor proof that ""your ad aired this much on these dates"":</p>
    <ul><li><strong>Campaign proof</strong>: on the Sponsors page, each campaign's <strong>Proof</strong> button opens a printable document — a clip summary, how many times it appeared on which screen (screen breakdown) and a time-stamped play log.</li>
        <li><strong>Sponsor report</strong>: the <strong>Sponsor Report</strong> page lists the date and time of every play at clip level (Today / This Week / All Time, clip filter).</li>
        <li>Both can be exported as <strong>CSV / Excel / Word</strong> or printed directly (PDF).</li></ul>
    <p class=""small text-muted"">Campaign and advertiser names are frozen into the record: even if you rename them later, past proof documents are not affected.</p></section>

");
        // Section 13 (id mac) describes the rotation builder in words. Campaigns are weighted ×1
        // to ×5, and the default slot length is 10 s. Per the text's own terms, a campaign given 3
        // slots at the default length fills 3 × 10 = 30 s of each round. The generated playlist
        // name is shown as ""🏆 Match name"", with the trophy emoji embedded directly in the C#
        // string, which again depends on the source file keeping its Unicode encoding. "Rebuild
        // rotation" is the label readers are told to use before every match.
        __builder.AddMarkupContent(12, @"<section id=""mac"" class=""mb-4""><h3>13. Match rotation (automatic sponsor order)</h3>
    <p>The <strong>Matches</strong> page builds an automatic sponsor rotation for a match from the active campaigns — you don't have to arrange by hand which sponsor appears how often.</p>
    <ol><li><strong>New match</strong>: match name, competition, kick-off date/time and <strong>Slot length (s)</strong> (how many seconds per sponsor, default 10) → <strong>Add</strong>.</li>
        <li>Click <strong>Build rotation</strong>. The system takes the campaigns that are active, cover the match date and have a filled content pool, and <strong>weights them by quota</strong>: a campaign that is behind its quota gets more slots. The result table shows each campaign's weight (×1–×5), slot count and duration per round.</li>
        <li>The result is a normal <strong>playlist</strong> named <strong>""🏆 Match name""</strong>; you play it from the Dashboard as usual.</li></ol>
    <p class=""small text-muted"">The rotation is spread evenly (the same sponsor is not stacked back to back). Weights are calculated from delivery at build time — click <strong>Rebuild rotation</strong> before every match; rebuilding does not duplicate scenes, it overwrites them. Deleting a match does not delete the playlist it created.</p></section>

");
        // Section 14 (id plan) gives the scheduler's rules as text: days, specific date, priority
        // and ranges across midnight. In the sample range 22:00–02:00, the rule is active from
        // 22:00 to midnight and again from 00:00 to 02:00, four hours in all. The once-a-minute
        // check and "only when the active playlist changes" are stated here as the reason the
        // broadcast is not cut needlessly. Section 21's answer for a manually started playlist
        // that changes by itself names this page's Auto scheduling switch, so the two labels must
        // match.
        __builder.AddMarkupContent(13, @"<section id=""plan"" class=""mb-4""><h3>14. Scheduling (dayparting)</h3>
    <p><strong>Schedule</strong> page: rules for ""which playlist plays on which days, in which time range"". For letting the screen run itself outside match hours.</p>
    <ul><li><strong>Add rule</strong>: playlist + start/end time + <strong>Days</strong> (chips or Every day / Weekdays / Weekend), an optional name, a <strong>Specific date</strong> (that day only) and <strong>Priority</strong> → <strong>Save</strong>.</li>
        <li>Ranges that cross midnight are supported (e.g. 22:00–02:00).</li>
        <li>Overlapping rules are resolved by specific date and priority; the rule running right now is highlighted with a <strong>NOW</strong> label.</li>
        <li>The system checks once a minute and sends the new playlist <strong>only when the active playlist changes</strong> → the broadcast is not interrupted needlessly.</li>
        <li>For manual control during a match, turn the scheduler off completely with the <strong>Auto scheduling</strong> switch — if it stays on, a rule may replace the playlist you started manually. To disable a single rule, delete it.</li></ul>
    <div class=""alert alert-info small""><strong>Known limitation:</strong> A player opened in the middle of a time window does not automatically pick up the scheduled content until the next rule boundary. Since the kiosk stays open continuously, this is not a problem in practice.
    </div></section>

");
        // Section 15 (id mobil) cross-references section 5 twice (the network note and the browser
        // alternative) and section 17 (failover details). It also repeats the ~6 s switch-over
        // figure that section 17 gives. Pairing is described as a 5-minute, single-use code. These
        // numbers are literals here and in section 17, so a change to either timing needs both
        // sections edited. The address shown again uses &lt;server-IP&gt;, so it displays angle
        // brackets instead of being parsed as a tag.
        __builder.AddMarkupContent(14, @"<section id=""mobil"" class=""mb-4""><h3>15. Tablet / phone remote (mobile app)</h3>
    <p>The <strong>LedPlayMeter Mobile</strong> app lets you run the player while walking around with a tablet/phone during a match: start/stop playlists, trigger Quick Actions (goal/penalty), view playlists.</p>
    <ol><li>Open the <strong>Mobile remote</strong> page from the Settings menu and click <strong>Start pairing</strong>.</li>
        <li>A <strong>QR code</strong>, a short <strong>pairing code</strong> and the server address appear on screen. The code is valid for <strong>5 minutes</strong> and can be used once; if it expires, generate a <strong>New code</strong>.</li>
        <li>In the mobile app, choose <strong>Connect to server</strong>, scan the QR or enter the address + code manually. The connection is set up once; after that it is automatic.</li></ol>
    <ul><li>The <strong>This machine's network addresses</strong> card lists the addresses the phone will connect to. The device must be on the <strong>same Wi-Fi/network</strong> as the server, and port 5216 must be open in the firewall (see the network note in section 5).</li>
        <li>The <strong>Paired devices</strong> list shows each device's last-seen time and IP; you can cancel a lost/unwanted device's access with one click using <strong>Revoke access</strong>.</li>
        <li>If <strong>Redundancy</strong> is set up: when the primary PC goes down, the mobile app switches to the backup PC by itself <strong>within ~6 s</strong> — no re-pairing is needed (details: section 17).</li></ul>
    <p class=""small text-muted"">App-free alternative: the full Dashboard is accessible from any browser on the same network at <code>http://&lt;server-IP&gt;:5216</code> (see section 5).</p></section>

");
        // Section 16 (id yedek) explains backup size. Only uploaded media matters, as the
        // original, its normalized copy and its thumbnail, and by the text's own example a backup
        // with 5 scenes and one with 500 are about the same size. The 4 GB ceiling for a single
        // file is stated as text because restoring goes through the browser. Section 17's
        // full-sync fallback is described in terms of this same ZIP and a restart, and section 10
        // says installed fonts are included, so a change to the backup contents affects wording in
        // three sections.
        __builder.AddMarkupContent(15, @"<section id=""yedek"" class=""mb-4""><h3>16. Backup + restore</h3>
    <p>On the <strong>Backup</strong> page, <strong>Download Backup (.zip)</strong> backs up the whole database + media + thumbnails into a single ZIP. To restore, select the ZIP, click <strong>Restore</strong> and confirm: it replaces the existing data and media, the application <strong>restarts by itself</strong> and shows ""Restore completed"".</p>
    <p class=""small text-muted"">The ZIP contains a <code>manifest.json</code>: a human-readable summary such as the backup date and how many playlists/scenes/media it contains.</p>
    <h3 class=""h6 mt-3"">How large does the backup file get?</h3>
    <ul><li>The only thing that determines the size is <strong>the number and size of the media you upload</strong> (the original file + its normalized copy + its thumbnail go into the backup).</li>
        <li><strong>The number of scenes, playlists, campaigns, matches and settings has no effect</strong> — these are records of a few hundred kilobytes in the database. A backup with 5 scenes and one with 500 scenes are practically the same size.</li>
        <li>So ""my backup is very large"" means ""my library has many/long videos"". Deleting unused videos on the Media page directly shrinks the backup.</li>
        <li><strong>Limit:</strong> since restoring is done through the browser, a single backup file <strong>cannot exceed 4 GB</strong>. If your library is larger than that, clean up unused media first rather than splitting the backup.</li></ul>
    <p class=""small text-muted"">The license is not included in the backup: when a backup is restored on another machine, that machine's license stays as it is. On a machine in backup (slave) mode, restore is disabled unless control has been taken over; downloading a backup always works.</p></section>

");
        // Section 17 (id yedeklilik) is the longest block. Its sub-headings are h3 elements styled
        // with class h6, so they look smaller but sit at the same outline level as the numbered
        // section headings. The timings are literals. A 15 s poll with 3 missed polls gives the
        // stated ~45 s (3 × 15) before PRIMARY LOST. The player watchdog is ~30 s, the license
        // grace is 72 hours, the mobile switch is ~6 s, and the return to the primary takes 15 s.
        // A change to any timer must be edited here, and the 6 s figure also in section 15.
        __builder.AddMarkupContent(16, @"<section id=""yedeklilik"" class=""mb-4""><h3>17. Redundancy (hot standby with a second PC)</h3>
    <p>The <strong>Redundancy</strong> page pairs a second computer as a hot standby: the backup mirrors every player command on the primary. If the primary fails, you switch the LED processor's input to the backup and carry on with the match.</p>
    <ol><li>On the primary machine, set the role to <strong>Primary (Master)</strong>. A <strong>Shared secret</strong> is generated automatically; copy it and keep it private (<strong>Generate</strong> creates a new one; paired backups cannot connect until they are updated).</li>
        <li>On the backup machine, set the role to <strong>Backup (Slave)</strong>; enter the <strong>Primary address</strong> (<code>http://&lt;server-IP&gt;:5216</code>) and the same secret, then <strong>Test connection</strong> and <strong>Save</strong>.</li>
        <li>Once connected, content (media/scenes/playlists/campaigns) is synced to the backup and commands are mirrored. The status cards on the backup show the connection, license, sync status and the clock difference between the two PCs.</li></ol>
    <h3 class=""h6 mt-3"">Content sync (live, no restart)</h3>
    <ul><li>When media, a scene, a playlist or a campaign changes on the primary, the backup picks it up <strong>within a few seconds, without restarting</strong> — safe during a match too; the player on the backup does not stop.</li>
        <li>Only the <strong>difference</strong> is transferred: media files that are missing or changed on the backup are downloaded (each file is verified), and the database difference is applied in a single transaction. At the end, the content fingerprints of both sides are compared.</li>
        <li>If a live sync cannot be completed for some reason, the system automatically switches to a <strong>full sync</strong> (downloading and restoring the backup ZIP + restart) while the backup is idle.</li>
        <li>The <strong>Sync now</strong> button runs a full sync manually (if the player on the backup is playing, you are asked to stop it first). The Redundancy page shows the <strong>Last live sync</strong> time and step-by-step progress.</li></ul>
    <p>When the backup connects, a <strong>backup PC strip appears at the top of the primary's Dashboard</strong>: whether it is connected, whether the player is open on the backup, whether it is playing, whether its content is up to date. If the backup goes offline, the strip turns red and shows when it was last seen. On the backup machine's Dashboard, a ""Backup mode — following the primary"" strip and a <em>Controls locked</em> badge appear; the show is run from the primary.</p>
    <h3 class=""h6 mt-3"">Takeover and failover times</h3>
    <ul><li>The backup polls the primary <strong>every 15 s</strong>. If it gets no answer for <strong>~45 s</strong> (3 consecutive polls), <strong>PRIMARY LOST</strong> is declared: a red alarm appears on the backup's panel and an entry is written to the system log (see section 18).</li>
        <li><strong>The broadcast is never interrupted</strong>: the player on the backup keeps playing the last playlist. Along with the loss declaration, <strong>the takeover lock is set automatically</strong> — even if the primary comes back, it cannot take the broadcast back from the backup, and the operator keeps working on the backup. You can also take control manually with the <strong>Take control</strong> button.</li>
        <li>When the primary comes back, the alarm clears but control stays on the backup; when you press <strong>Resume mirroring</strong>, control is handed back to the primary and the backup instantly locks onto the primary's current state (frame-aligned).</li>
        <li>There is one more watchdog: if the primary server is up but <strong>its player is gone</strong> (there was playback and the player closed), a <strong>PRIMARY PLAYER DOWN</strong> alarm and the takeover lock are set within ~30 s.</li></ul>
    <h3 class=""h6 mt-3"">Backup PC license</h3>
    <ul><li>If the primary's license is <strong>with backup seat</strong> (or it is in trial), the paired backup PC is licensed <strong>automatically and permanently</strong>; it keeps working even if the primary is off. A <em>BACKUP LICENSE</em> badge appears on the backup PC's License page.</li>
        <li>Without a backup seat, the backup PC is treated as temporarily licensed as long as the primary reported ""licensed"" within the last 72 hours (so it does not show DEMO during a takeover). For permanent use, enter the backup PC's own backup license or upgrade the main license to a package with a backup seat.</li>
        <li>In every case, the backup PC uses the primary's package limits (pixel capacity, modules).</li></ul>
    <h3 class=""h6 mt-3"">Tablet / mobile remote behavior</h3>
    <ul><li>The mobile app <strong>learns the backup PC's address automatically</strong> from the primary — no manual setup is needed, and the pairing is valid on both machines.</li>
        <li>If it cannot reach the primary, it switches to the backup <strong>within ~6 s</strong>; an ""on backup"" badge appears on screen and the remote keeps working without interruption.</li>
        <li>Once the operator resumes mirroring and the primary answers again, the app <strong>automatically returns to the primary within 15 s</strong> (you can also switch back manually from the badge).</li></ul>
    <p class=""small text-muted"">Traffic is signed with the shared secret (HMAC). On the backup machine, the Sponsors, Matches, Schedule and Panel Locks pages are locked until control is taken over.</p></section>

");
        // Section 18 (id gunluk) lists nine log categories, from System to Navigation. These are
        // plain text, so adding a category elsewhere does not add it here. The live refresh
        // interval is given as every 5 s. Section 17 sends readers here for its PRIMARY LOST
        // entries, and section 21 sends them here for backup download failures. The "Warning and
        // above / Error only" filter names and the CSV and Excel export are stated as the page's
        // options; they are not derived from any enumeration.
        __builder.AddMarkupContent(17, @"<section id=""gunluk"" class=""mb-4""><h3>18. Operations log (system log)</h3>
    <p>The <strong>System log</strong> page is a permanent record of operational events: backup connected/disconnected, a takeover happened, content was synced, a license was activated, a backup was taken, and so on. Unlike the console log, it is stored in the database, survives application restarts and is shown in language the operator can read.</p>
    <ul><li><strong>Categories</strong>: System, Redundancy, Sync, License, Backup, Content, Playout, Settings, Navigation.</li>
        <li><strong>Filters</strong>: category + level (Warning and above / Error only) + date range + free-text search; while <strong>Live refresh</strong> is on, the list refreshes every 5 s.</li>
        <li>Each entry shows the <strong>machine name</strong> where the event happened and the <strong>role</strong> at that moment (primary/backup) — in a two-machine setup it is clear which side it came from.</li>
        <li>There is <strong>CSV / Excel</strong> export (with the current filters) and a <strong>Clear log</strong> button.</li>
        <li>Entry texts are stored as translation keys: if you change the interface language, old entries also appear in the new language.</li></ul>
    <p class=""small text-muted"">What it is for: the answers to ""did the backup PC go offline overnight?"", ""when was the last sync?"", ""what time did the takeover happen?"" are here. It can also be opened from the shortcut on the Redundancy page.</p></section>

");
        // Section 19 (id lisans) shows the purchase code format as
        // <code>LPM-XXXX-XXXX-XXXX</code>, a display pattern written out literally. The note later
        // abbreviates it as LPM-… using a single ellipsis character. The 30-day trial length and
        // the rule of one trial per machine are literals, and section 20's closing note repeats
        // the once-per-machine rule. The last bullet points to section 20 for capacity limits, so
        // that reference must follow if the pricing section moves.
        __builder.AddMarkupContent(18, @"<section id=""lisans"" class=""mb-4""><h3>19. License</h3>
    <p>The <strong>License</strong> page (Settings menu) shows the license status: <em>Demo mode</em>, <em>Trial · N days left</em> or <em>Active</em>.</p>
    <ul><li>Without a license, a <strong>""DEMO""</strong> watermark is applied to uploaded media (the original file is kept).</li>
        <li><strong>Free trial</strong>: <strong>Start trial</strong> unlocks all features without a watermark for 30 days. It is granted once per machine and does not require internet.</li></ul>
    <h3 class=""h6 mt-3"">Activating a purchased license</h3>
    <p>The player computer <strong>does not need to be connected to the internet</strong>; you do the activation with a phone (or another computer that is online).</p>
    <ol><li>In the <strong>Online activation (via phone)</strong> box on the License page, scan the QR code with your phone, or copy the <strong>Activation address</strong> and open it on another computer.</li>
        <li>On the activation page that opens, the machine ID is filled in automatically. Enter the <strong>license code</strong> you received when purchasing (<code>LPM-XXXX-XXXX-XXXX</code>) and optionally the club/organization name, then click <strong>Get license file (.lic)</strong>.</li>
        <li>Download the file with <strong>Download license file (.lic)</strong> and move it to the player computer via USB/network — or copy the long license text on the page.</li>
        <li>On the License page, select the file with <strong>Upload license file (.lic)</strong>, or paste the text into the <strong>or paste the code</strong> box and click <strong>Apply</strong>. The status becomes <em>Active</em>.</li></ol>
    <div class=""alert alert-info small""><strong>Note:</strong> The license code (<code>LPM-…</code>) is entered only on the activation page, not in the player. What you load into the player is the <code>.lic</code> file produced by that page, or the signed license text. Keeping the <code>.lic</code> file is recommended.
    </div>
    <ul><li>After activation, watermarked files are re-prepared <strong>automatically</strong>; an info box appears saying how many files are affected. The process runs in the background and <strong>can take a long time depending on the number/size of your media</strong>; the DEMO watermark stays on screen until a file has been re-prepared. Follow the progress on the bar at the top of the <strong>Media</strong> page.</li>
        <li>The license is bound to this computer's hardware identity (motherboard/system ID). The <strong>Machine identity</strong> card shows the identity components and which one the license is bound to.</li>
        <li><strong>Reinstalling Windows</strong> does not change the hardware identity. After reinstalling the application, load the saved <code>.lic</code> file or enter the same code on the activation page again: the same license comes back (its term is not extended).</li>
        <li><strong>If the hardware changes</strong> (e.g. the motherboard), the License page says ""License does not match this machine"" and shows a rebind QR. When you enter the same code again, the license is moved automatically in most cases; if it cannot be moved, your request is recorded and you get it with the same code after your vendor approves it.</li>
        <li>If the machine identity changes while running, the page shows a ""a restart would drop the license"" warning — talk to your vendor before restarting.</li>
        <li>With a field template that exceeds the license capacity (total pixels), DEMO text appears on the player; see section 20 for package limits.</li></ul></section>

");
        // Section 20 (id fiyat) holds the pricing tiers as a static HTML table, so a change to the
        // tiers or prices means editing the table cells by hand. Worked with section 1's sample
        // cabinet: 192 × 96 is 18,432 pixels, and 30 panels give 552,960 pixels. That is under 0.6
        // MP, so by the smallest-covering-package rule the install is Basic at $600, and a backup
        // PC at 50% is $300. The "$" characters are plain text, because the literal is not
        // interpolated.
        __builder.AddMarkupContent(19, @"<section id=""fiyat"" class=""mb-4""><h3>20. License pricing</h3>
    <p>The license falls into one of four packages based on your panel's <strong>total pixels</strong> (cabinet pixels × number of panels). Each package is paid <strong>once per PC</strong>:</p>
    <table class=""table table-sm w-auto""><thead><tr><th>Package</th><th>Capacity (total pixels)</th><th>Price</th></tr></thead>
        <tbody><tr><td>Basic</td><td>Up to 0.6 MP</td><td>$600</td></tr>
            <tr><td>Standard</td><td>Up to 2.5 MP</td><td>$1,200</td></tr>
            <tr><td>Pro</td><td>Up to 5 MP</td><td>$2,000</td></tr>
            <tr><td>Ultra</td><td>Unlimited</td><td>$3,000</td></tr></tbody></table>
    <ul><li>An installation falls into the <strong>smallest package</strong> that covers its pixel total (e.g. exactly 2.5 MP is Standard, one pixel more is Pro).</li>
        <li><strong>Backup PC</strong> (section 17): <strong>50%</strong> of the package price.</li>
        <li>Included in every package: unlimited content, the HTML and MOM modules, updates. <strong>There is no annual fee, subscription or support contract.</strong></li></ul>
    <p>The <strong>Pricing</strong> page calculates the total pixels from the saved field profile or from a cabinet size and panel count you enter manually, highlights the matching package and lets you copy a quote summary, including the backup PC option.</p>
    <p class=""small text-muted"">The trial license is once per machine; when it expires, media is regenerated with the ""DEMO"" watermark.</p></section>

");
        // Section 21 (id sorun) is the last call and the only string without trailing blank lines,
        // so it closes the output. It uses a <dl> where each dt/dd pair is given the classes
        // col-md-4 and col-md-8 inside a row. Every problem must keep both its term and its answer
        // so the columns stay paired. The answers repeat facts from earlier sections: port 5216
        // from section 5, PIN and the G flag from section 3, Auto scheduling from section 14, and
        // the content-pool rules from section 11. Edits there should be mirrored here. The
        // ?status=true query string is given as text only.
        __builder.AddMarkupContent(20, @"<section id=""sorun"" class=""mb-4""><h3>21. Common problems</h3>
    <dl class=""row""><dt class=""col-md-4"">Player shows a black screen</dt>
        <dd class=""col-md-8"">Check that a Field Template is defined. Then play a playlist. To open a status overlay at the top right, add <code>?status=true</code> to the player address.</dd>

        <dt class=""col-md-4"">""Second monitor required"" warning</dt>
        <dd class=""col-md-8"">The player opens full screen and covers the display it is on, so a second monitor (LED display output) is needed. Connect the second output and use the display in <em>Extend</em> mode in Windows. Meanwhile, you can watch the playing content in the preview on the Dashboard.</dd>

        <dt class=""col-md-4"">Media stuck on ""Preparing...""</dt>
        <dd class=""col-md-8"">The file is being processed in the background. A large file can take 1-3 min; watch the progress card at the top or click the refresh icon. If it is still stuck after 10+ min, restart the application.</dd>

        <dt class=""col-md-4"">Some cabinets in the scene stay empty</dt>
        <dd class=""col-md-8"">If the status line says ""N panels left empty"", use <strong>Fill free space</strong> or <strong>Re-layout</strong>. If the media row shows a <em>width!</em> / <em>height!</em> warning, <strong>Re-normalize</strong> the file or turn on the G (fit to the cabinet grid) flag on that row.</dd>

        <dt class=""col-md-4"">The sponsor appears in a different place in every scene</dt>
        <dd class=""col-md-8"">Pin the clip with <strong>PIN</strong> and enter its start/end cabinet; the other clips are placed around it.</dd>

        <dt class=""col-md-4"">Player / Dashboard does not open on another machine</dt>
        <dd class=""col-md-8"">Check that port 5216 is open in the server machine's firewall. Enter <code>http://&lt;server-IP&gt;:5216</code> in the browser.</dd>

        <dt class=""col-md-4"">A playlist I started manually changes by itself</dt>
        <dd class=""col-md-8"">Schedule rules are active. During the match, turn off the <strong>Auto scheduling</strong> switch on the <strong>Schedule</strong> page.</dd>

        <dt class=""col-md-4"">The campaign quota is not counting</dt>
        <dd class=""col-md-8"">Check that the clips are ticked in the campaign's <strong>Content pool</strong>, and that the campaign is <strong>Active</strong> and its date range covers today. Counting is not retroactive.</dd>

        <dt class=""col-md-4"">Timing drifts after resuming from pause</dt>
        <dd class=""col-md-8"">Close and reopen the player, then play the playlist from the start.</dd>

        <dt class=""col-md-4"">The backup ZIP does not download</dt>
        <dd class=""col-md-8"">Check the browser's pop-up blocker. If the problem persists, look at the Backup entries in the <strong>System log</strong>.</dd></dl></section>");
    }
}
