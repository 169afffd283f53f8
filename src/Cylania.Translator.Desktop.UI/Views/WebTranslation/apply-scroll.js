// Scrolls the page to a fraction (0..1) of its scrollable height.
(function () {
  var fraction = Number('__LINGV_FRACTION__');
  if (isNaN(fraction)) {
    return;
  }
  var root = document.scrollingElement || document.documentElement;
  var max = root.scrollHeight - window.innerHeight;
  if (max <= 0) {
    return;
  }
  // Keeps scroll-listener.js from reporting this scroll back to the host.
  window.__lingvIgnoreScrollUntil = Date.now() + 200;
  window.scrollTo(0, Math.round(max * fraction));
})();
