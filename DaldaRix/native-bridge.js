// Runs in every document before the page's own scripts (BridgeForm.LoadPage fills in the origin and
// the pairing token). Only the app's page, in the top window and on that origin, gets the bridge:
// the token, and a call that posts the catalogue to the app (BridgeForm.Receive).
(() => {
  const origin = __VELRERIX_ORIGIN_JSON__;
  const token = __VELRERIX_TOKEN_JSON__;
  if (window.top !== window || location.origin !== origin || !window.chrome || !window.chrome.webview) return;
  const webview = window.chrome.webview;
  const bridge = Object.freeze({
    token,
    sendCatalog(eventId, catalogKey, tracks) {
      webview.postMessage({
        type: "catalog", eventId: String(eventId), catalogKey: String(catalogKey),
        tracks: Array.from(tracks, track => ({ id: String(track.id), title: String(track.title), artist: String(track.artist) }))
      });
    }
  });
  Object.defineProperty(window, "daldarixBridge", { value: bridge, writable: false, configurable: false });
})();
