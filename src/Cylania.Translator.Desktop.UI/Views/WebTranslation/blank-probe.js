// Reports "__lingvBlankProbe:<url>" to the host when the page shows nothing (no text, no media).
(function () {
  function isBlank() {
    var body = document.body;
    if (!body) {
      return true;
    }
    if ((body.innerText || '').trim().length > 0) {
      return false;
    }
    return !body.querySelector('img, svg, video, canvas, iframe, object, embed');
  }

  // Give scripts on the page a moment to render before judging.
  window.setTimeout(function () {
    if (isBlank() && typeof window.invokeCSharpAction === 'function') {
      window.invokeCSharpAction('__lingvBlankProbe:' + window.location.href);
    }
  }, 1500);
})();
