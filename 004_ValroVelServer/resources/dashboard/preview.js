/* The preview: the dashboard that frames it hands the design to show (the published one by default); the widget
   in the page shows it with a made-up conversation and connects nowhere. */
(function () {
  'use strict';
  window.addEventListener('message', function (event) {
    if (event.origin !== location.origin || !event.data || !event.data.design) return;
    if (window.valrovelPreview) window.valrovelPreview(event.data.design);
  });
  if (window.parent !== window) window.parent.postMessage({ previewReady: true }, location.origin);
})();
