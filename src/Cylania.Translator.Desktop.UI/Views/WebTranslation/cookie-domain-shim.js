// The translated copy is served from another host than the original site, so cookies the page
// sets with the original site's "domain=" would be rejected. Drop a domain attribute that does
// not match the current host, so the cookie is stored for this host instead.
(function () {
  if (window.__lingvCookieShim) {
    return;
  }
  var descriptor = Object.getOwnPropertyDescriptor(Document.prototype, 'cookie');
  if (!descriptor || !descriptor.get || !descriptor.set) {
    return;
  }
  window.__lingvCookieShim = true;

  var host = window.location.hostname.toLowerCase();

  function matchesHost(domain) {
    domain = domain.replace(/^\./, '').toLowerCase();
    return host === domain || host.slice(-(domain.length + 1)) === '.' + domain;
  }

  Object.defineProperty(document, 'cookie', {
    configurable: true,
    get: function () {
      return descriptor.get.call(document);
    },
    set: function (value) {
      var parts = String(value).split(';').filter(function (part) {
        var match = /^\s*domain\s*=\s*(.*?)\s*$/i.exec(part);
        return !match || matchesHost(match[1]);
      });
      descriptor.set.call(document, parts.join(';'));
    }
  });
})();
