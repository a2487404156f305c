// The map frame: the page that embeds it posts { type: "quantum-map", key, points: [{ lat, lng, title }] };
// the frame loads the Google Maps script with that key and shows the points, then answers "quantum-map-ready".
(function () {
  var map = null, markers = [], loading = null, status = document.getElementById("status");
  function load(key) {
    if (window.google && google.maps) return Promise.resolve();
    if (loading) return loading;
    loading = new Promise(function (resolve, reject) {
      window.quantumMapLoaded = resolve;
      var script = document.createElement("script");
      script.src = "https://maps.googleapis.com/maps/api/js?key=" + encodeURIComponent(key) + "&callback=quantumMapLoaded";
      script.async = true;
      script.onerror = function () { loading = null; reject(new Error("Google harita betiği yüklenemedi.")); };
      document.head.appendChild(script);
    });
    return loading;
  }
  function show(points) {
    if (!map) map = new google.maps.Map(document.getElementById("map"), { center: { lat: 39, lng: 35 }, zoom: 6 });
    markers.forEach(function (m) { m.setMap(null); });
    markers = [];
    var bounds = new google.maps.LatLngBounds();
    points.forEach(function (p) {
      var lat = Number(p.lat), lng = Number(p.lng);
      if (!isFinite(lat) || !isFinite(lng)) return;
      markers.push(new google.maps.Marker({ map: map, position: { lat: lat, lng: lng }, title: p.title || "" }));
      bounds.extend({ lat: lat, lng: lng });
    });
    if (markers.length === 1) { map.setCenter(markers[0].getPosition()); map.setZoom(15); }
    else if (markers.length > 1) map.fitBounds(bounds);
  }
  window.addEventListener("message", function (event) {
    var data = event.data;
    if (event.source !== window.parent || !data || data.type !== "quantum-map") return;
    if (!data.key) { status.textContent = "Google harita anahtarı tanımlı değil."; return; }
    load(data.key).then(function () { status.textContent = ""; show(Array.isArray(data.points) ? data.points : []); },
      function (error) { status.textContent = error.message; });
  });
  if (window.parent !== window) window.parent.postMessage({ type: "quantum-map-ready" }, "*");
})();
