/* Better-Jellyfin: loaded by the tag in index.html. Links the plugin's stylesheet and carries out
   the signed-in user's pending client commands (reload, clearcache, logout). */
(function () {
    'use strict';
    var base = document.currentScript.src.replace(/client\.js(\?.*)?$/, '');
    var link = document.createElement('link');
    link.rel = 'stylesheet';
    link.href = base + 'style.css';
    document.head.appendChild(link);

    var since = null;

    function run(command) {
        var api = window.ApiClient;
        if (command.kind === 'reload') {
            location.reload();
        } else if (command.kind === 'clearcache') {
            var done = window.caches ? caches.keys().then(function (keys) {
                return Promise.all(keys.map(function (key) { return caches.delete(key); }));
            }) : Promise.resolve();
            done.then(function () { location.reload(); });
        } else if (command.kind === 'logout' && api) {
            api.logout().then(function () { location.reload(); });
        }
    }

    function poll() {
        var api = window.ApiClient;
        var token = api && api.accessToken && api.accessToken();
        if (!token) {
            return;
        }

        // The first call has no time and only learns the server's; each later one sends back the "at" it got.
        fetch(base + 'Client/Pending' + (since ? '?since=' + encodeURIComponent(since) : ''), {
            headers: { 'X-Emby-Token': token }
        }).then(function (response) {
            return response.ok ? response.json() : null;
        }).then(function (data) {
            if (!data) {
                return;
            }

            var first = since === null;
            since = data.at;
            if (!first) {
                (data.items || []).forEach(run);
            }
        }).catch(function () { });
    }

    poll();
    setInterval(poll, 30000);
})();
