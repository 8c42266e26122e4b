// Panel-wide browser helpers (load with <script src="js/app.js"></script> in App).
// The theme helpers lpGetTheme/lpToggleTheme live inline in App's <head>.

// Dashboard panel layout kept in this browser: the Home page reads it with
// lpLayout.get("dash.order" | "dash.size" | "dash.hidden") when the database has
// no saved layout. Values are the strings Home saves: "qa,shortcuts,…",
// "locks:2x1,…" and "ticker,…".
window.lpLayout = {
  get: function (key) {
    try { return localStorage.getItem('lp-layout:' + key); } catch (e) { return null; }
  },
  set: function (key, value) {
    try { localStorage.setItem('lp-layout:' + key, value == null ? '' : String(value)); } catch (e) { }
  }
};
