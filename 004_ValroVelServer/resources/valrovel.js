/* The visitor's chat window: put <script src="https://chat.example.com/chat/valrovel.js" async></script> on a page. */
(function () {
  'use strict';
  var script = document.currentScript;
  if (!script || window.__valrovel) return;
  window.__valrovel = true;
  // In the dashboard's preview the widget is quoted into the page: it shows the design it is handed, with a
  // made-up conversation, and connects nowhere.
  var preview = script.hasAttribute('data-preview');
  var base = script.src.replace(/\/valrovel\.js(\?.*)?$/, '');
  var tokenKey = 'valrovel.token';
  var socket = null, online = false, open = false, embedded = false, conversation = null, config = null, texts = {};
  var shown = {}, pending = {}, nextRid = 1, typingTimer = null, typingSent = false, lastAgent = 0;

  function h(tag, attrs) {
    var el = document.createElement(tag);
    Object.keys(attrs || {}).forEach(function (key) {
      if (key.slice(0, 2) === 'on') el.addEventListener(key.slice(2), attrs[key]);
      else el.setAttribute(key, attrs[key]);
    });
    for (var i = 2; i < arguments.length; i++) {
      var child = arguments[i];
      if (child != null) el.appendChild(typeof child === 'string' ? document.createTextNode(child) : child);
    }
    return el;
  }

  var host = h('div', { 'data-valrovel': '' });
  var root = host.attachShadow({ mode: 'open' });
  var design = h('style', {});
  var list = h('div', { class: 'lc-messages', role: 'log', 'aria-live': 'polite' });
  var typing = h('div', { class: 'lc-typing' });
  var input = h('textarea', { rows: '2', 'aria-label': 'Message' });
  var email = h('input', { type: 'email', placeholder: 'E-mail', 'aria-label': 'E-mail' });
  var name = h('input', { type: 'text', placeholder: 'Name', 'aria-label': 'Name' });
  var note = h('div', { class: 'lc-note' });
  var title = h('div', { class: 'lc-title' });
  var subtitle = h('div', { class: 'lc-subtitle' });
  var send = h('button', { type: 'submit' });
  var form = h('form', { class: 'lc-form', onsubmit: function (e) { e.preventDefault(); submit(); } }, name, email, input, send);
  var panel = h('div', { class: 'lc-panel', hidden: '' },
    h('div', { class: 'lc-header' }, title, subtitle),
    list, typing, note, form,
    h('div', { class: 'lc-brand' }, 'Powered by ', h('a', { href: 'https://brightwave.example/', target: '_blank', rel: 'noopener noreferrer' }, 'Brightwave')));
  var launcher = h('button', { class: 'lc-launcher', type: 'button', 'aria-label': 'Chat', onclick: function () { toggle(!open); } }, '\u{1F4AC}');
  root.appendChild(h('style', {}, STYLE()));
  root.appendChild(design);
  root.appendChild(panel);
  root.appendChild(launcher);

  function STYLE() {
    return '.lc-launcher{position:fixed;width:var(--lc-launcher-size);height:var(--lc-launcher-size);border:0;border-radius:50%;' +
      'background:var(--lc-primary);color:var(--lc-primary-text);box-shadow:var(--lc-shadow);z-index:var(--lc-z);cursor:pointer;font-size:22px}' +
      '.lc-panel{position:fixed;width:var(--lc-width);height:var(--lc-height);max-height:85vh;max-width:95vw;display:flex;flex-direction:column;' +
      'background:var(--lc-background);color:var(--lc-text);border:1px solid var(--lc-border);border-radius:var(--lc-radius-panel);' +
      'box-shadow:var(--lc-shadow);z-index:var(--lc-z);font-family:var(--lc-font);font-size:var(--lc-font-size);overflow:hidden}' +
      '.lc-panel[hidden]{display:none}.lc-header{padding:12px 16px;background:var(--lc-primary);color:var(--lc-primary-text)}' +
      '.lc-title{font-weight:600}.lc-subtitle{font-size:.85em;opacity:.85}' +
      '.lc-messages{flex:1;overflow-y:auto;padding:12px;display:flex;flex-direction:column;gap:6px}' +
      '.lc-msg{max-width:80%;padding:8px 10px;border-radius:var(--lc-radius-bubble);white-space:pre-wrap;overflow-wrap:anywhere}' +
      '.lc-visitor{align-self:flex-end;background:var(--lc-visitor-bubble);color:var(--lc-visitor-text)}' +
      '.lc-agent{align-self:flex-start;background:var(--lc-agent-bubble);color:var(--lc-agent-text)}' +
      '.lc-system{align-self:center;color:var(--lc-muted);font-size:.85em}' +
      '.lc-typing,.lc-note{padding:0 12px;color:var(--lc-muted);font-size:.85em;min-height:1.2em}' +
      '.lc-form{display:flex;flex-wrap:wrap;gap:6px;padding:8px;border-top:1px solid var(--lc-border)}' +
      '.lc-form input,.lc-form textarea{flex:1 1 100%;font:inherit;color:inherit;background:transparent;border:1px solid var(--lc-border);border-radius:6px;padding:6px}' +
      '.lc-form textarea{flex:1 1 auto;width:auto;resize:none}.lc-form input[hidden]{display:none}' +
      '.lc-form button{font:inherit;border:0;border-radius:6px;padding:0 14px;background:var(--lc-primary);color:var(--lc-primary-text);cursor:pointer}' +
      '.lc-brand{text-align:center;font-size:.75em;color:var(--lc-muted);padding:4px}.lc-brand a{color:inherit}';
  }

  function place() {
    var position = config.position.split('-');
    var embed = config.display === 'embedded' && document.querySelector(config.embedSelector);
    [panel, launcher].forEach(function (el) {
      el.style.top = el.style.bottom = el.style.left = el.style.right = '';
      el.style.position = embed ? 'static' : '';
      el.style[position[0]] = 'var(--lc-offset-y)';
      el.style[position[1]] = 'var(--lc-offset-x)';
    });
    panel.style[position[0]] = 'calc(var(--lc-offset-y) + var(--lc-launcher-size) + 12px)';
    embedded = !!embed;
    if (embed) {
      embed.appendChild(host);
      toggle(true);
    } else if (!host.parentNode) {
      document.body.appendChild(host);
    }
  }

  function apply(published) {
    config = published.config;
    texts = config.texts;
    design.textContent = published.css;
    host.setAttribute('data-lc-scheme', config.scheme);
    title.textContent = config.header.title;
    subtitle.textContent = config.header.subtitle;
    input.placeholder = texts.placeholder;
    send.textContent = texts.send;
    place();
    render();
  }

  function load() {
    return fetch(base + '/widget/config').then(function (r) { return r.json(); }).then(apply);
  }

  function request(message) {
    message.rid = String(nextRid++);
    return new Promise(function (resolve, reject) {
      pending[message.rid] = { resolve: resolve, reject: reject };
      if (!socket || socket.readyState !== 1) return reject(new Error('Not connected.'));
      socket.send(JSON.stringify(message));
    });
  }

  function tell(message) {
    if (socket && socket.readyState === 1) socket.send(JSON.stringify(message));
  }

  function show(message) {
    if (shown[message.id] || (message.clientId && shown['c' + message.clientId])) return;
    shown[message.id] = true;
    if (message.clientId) shown['c' + message.clientId] = true;
    var text = message.kind === 'attachment' ? '[' + message.body + ']' : message.body || message.url || '';
    list.appendChild(h('div', { class: 'lc-msg lc-' + message.sender }, text));
    list.scrollTop = list.scrollHeight;
    if (message.sender === 'agent' && message.id > lastAgent) lastAgent = message.id;
    markRead();
  }

  function markRead() {
    if (open && lastAgent > 0 && document.visibilityState !== 'hidden') tell({ type: 'read', upTo: lastAgent });
  }

  function render() {
    if (!config) return;
    var away = !online && !(conversation && conversation.status !== 'closed');
    var offline = config.offline;
    note.textContent = away ? (offline.mode === 'hide' ? '' : texts.offlineTitle) : (list.childNodes.length ? '' : texts.greeting);
    name.hidden = !away || offline.name === 'hidden';
    email.hidden = !away || offline.email === 'hidden';
    email.required = away && offline.email === 'required';
    name.required = away && offline.name === 'required';
    form.hidden = away && offline.mode !== 'form';
    launcher.hidden = embedded || (away && offline.mode === 'hide' && !open);
  }

  function toggle(state) {
    open = state;
    panel.hidden = !open;
    tell({ type: 'widget', open: open });
    if (open) {
      input.focus();
      markRead();
    }
  }

  function submit() {
    var body = input.value.trim();
    if (!body) return;
    stopTyping();
    var away = !online && !(conversation && conversation.status !== 'closed');
    var message = away
      ? { type: 'offline', body: body, name: name.value.trim() || undefined, email: email.value.trim() || undefined }
      : { type: 'message', body: body, clientId: String(Date.now()) + Math.random().toString(36).slice(2, 8) };
    input.value = '';
    request(message).then(function (data) {
      if (away) {
        note.textContent = texts.offlineThanks;
        return;
      }
      conversation = data.conversation;
      show(data.message);
      render();
    }, function (error) {
      input.value = body;
      note.textContent = error.message;
    });
  }

  function stopTyping() {
    clearTimeout(typingTimer);
    if (typingSent) tell({ type: 'typing', on: false });
    typingSent = false;
  }

  input.addEventListener('input', function () {
    if (!typingSent) tell({ type: 'typing', on: true });
    typingSent = true;
    clearTimeout(typingTimer);
    typingTimer = setTimeout(stopTyping, 3000);
  });
  input.addEventListener('keydown', function (e) {
    if (e.key === 'Enter' && !e.shiftKey) {
      e.preventDefault();
      submit();
    }
  });
  window.addEventListener('focus', function () { tell({ type: 'focus' }); markRead(); });

  function connect(reconnect) {
    var token = null;
    try { token = window.localStorage.getItem(tokenKey); } catch (e) { /* storage may be off */ }
    socket = new WebSocket(base.replace(/^http/, 'ws') + '/');
    socket.onopen = function () {
      tell({
        type: 'hello', protocol: 1, token: token || undefined, reconnect: reconnect,
        page: { url: location.href, title: document.title, referrer: document.referrer || undefined },
        lang: navigator.language, tz: Intl.DateTimeFormat().resolvedOptions().timeZone
      });
    };
    socket.onmessage = function (event) {
      var message = JSON.parse(event.data);
      switch (message.type) {
        case 'welcome':
          try { window.localStorage.setItem(tokenKey, message.token); } catch (e) { /* kept for this page only */ }
          online = message.online;
          conversation = message.conversation;
          message.messages.forEach(show);
          render();
          if (config.behaviour.autoOpenSeconds > 0 && !reconnect) setTimeout(function () { if (!open) toggle(true); }, config.behaviour.autoOpenSeconds * 1000);
          break;
        case 'message':
          show(message.message);
          typing.textContent = '';
          break;
        case 'conversation':
          conversation = message.conversation;
          if (!conversation) { list.textContent = ''; shown = {}; }
          (message.messages || []).forEach(show);
          if (conversation && conversation.status === 'closed') note.textContent = texts.ended;
          render();
          break;
        case 'typing':
          typing.textContent = message.on ? (message.name || '') + ' ' + texts.typing : '';
          break;
        case 'presence':
          online = message.online;
          render();
          break;
        case 'design':
          load();
          break;
        case 'navigate':
          if (/^https?:/.test(message.url)) location.href = message.url;
          break;
        case 'reply':
          var waiting = pending[message.rid];
          delete pending[message.rid];
          if (waiting) {
            if (message.ok) waiting.resolve(message.data);
            else waiting.reject(new Error(message.error.message));
          } else if (!message.ok) {
            note.textContent = message.error.message;
          }
          break;
      }
    };
    socket.onclose = function () {
      Object.keys(pending).forEach(function (rid) { pending[rid].reject(new Error('The connection was lost.')); });
      pending = {};
      setTimeout(function () { connect(true); }, 3000);
    };
  }

  function start() {
    if (preview) {
      window.valrovelPreview = function (published) {
        online = true;
        apply(published);
        [{ id: 1, sender: 'agent', body: texts.greeting }, { id: 2, sender: 'visitor', body: 'Hello!' }].forEach(show);
        panel.hidden = false;
      };
      return;
    }
    load().then(function () { connect(false); });
  }
  if (document.body) start();
  else document.addEventListener('DOMContentLoaded', start);
})();
