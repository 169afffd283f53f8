// Posts the page's vertical scroll position (0..1) to the host as "__lingvScroll:<fraction>".
(function () {
  if (window.__lingvScrollListener) {
    return;
  }
  window.__lingvScrollListener = true;

  var pending = false;

  window.addEventListener('scroll', function () {
    if (pending) {
      return;
    }
    pending = true;
    window.requestAnimationFrame(function () {
      pending = false;
      // apply-scroll.js sets this so a scroll we were told to do is not echoed back.
      if (Date.now() < (window.__lingvIgnoreScrollUntil || 0)) {
        return;
      }
      if (typeof window.invokeCSharpAction !== 'function') {
        return;
      }
      var root = document.scrollingElement || document.documentElement;
      var max = root.scrollHeight - window.innerHeight;
      var fraction = max > 0 ? window.scrollY / max : 0;
      fraction = Math.min(1, Math.max(0, fraction));
      window.invokeCSharpAction('__lingvScroll:' + fraction);
    });
  }, { passive: true });
})();
