// Picks the app's colour scheme ("light" or "dark") on pages that declare support for both.
(function () {
  var scheme = '__LINGV_SCHEME__';
  var root = document.documentElement;
  if (!root) {
    return;
  }
  if (window.__lingvPageColorScheme === undefined) {
    var meta = document.querySelector('meta[name="color-scheme"]');
    window.__lingvPageColorScheme = (window.getComputedStyle(root).colorScheme || '') + ' '
      + (meta ? meta.getAttribute('content') || '' : '');
  }
  var declared = window.__lingvPageColorScheme;
  if (declared.indexOf('light') === -1 || declared.indexOf('dark') === -1) {
    return;
  }
  root.style.colorScheme = scheme;
})();
