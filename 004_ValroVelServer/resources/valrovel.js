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
  // The preview's widget is quoted into a page of the dashboard, whose own assets folder serves the design's files.
  var assets = (base || '.') + '/assets/';
  var icons = { chat: '\u{1F4AC}', question: '?', headset: '\u{1F3A7}' };
  // Each country's calling code, for a phone number typed without one (prechat.phoneCountry).
  var callingCodes = 'US1CA1AG1AI1AS1BB1BM1BS1DM1DO1GD1GU1JM1KN1KY1LC1MP1MS1PR1SX1TC1TT1VC1VG1VI1RU7KZ7EG20SS211MA212EH212DZ213TN216LY218GM220SN221MR222ML223GN224CI225BF226NE227TG228BJ229MU230LR231SL232GH233NG234TD235CF236CM237CV238ST239GQ240GA241CG242CD243AO244GW245IO246AC247SC248SD249RW250ET251SO252DJ253KE254TZ255UG256BI257MZ258ZM260MG261RE262YT262ZW263NA264MW265LS266BW267SZ268KM269ZA27SH290ER291AW297FO298GL299GR30NL31BE32FR33ES34GI350PT351LU352IE353IS354AL355MT356CY357FI358AX358BG359HU36LT370LV371EE372MD373AM374BY375AD376MC377SM378VA379UA380RS381ME382XK383HR385SI386BA387MK389IT39RO40CH41CZ420SK421LI423AT43GB44GG44JE44IM44DK45SE46NO47SJ47PL48DE49FK500BZ501GT502SV503HN504NI505CR506PA507PM508HT509PE51MX52CU53AR54BR55CL56CO57VE58GP590BL590MF590BO591GY592EC593GF594PY595MQ596SR597UY598CW599BQ599MY60AU61CX61CC61ID62PH63NZ64SG65TH66TL670NF672AQ672BN673NR674PG675TO676SB677VU678FJ679PW680WF681CK682NU683WS685KI686NC687TV688PF689TK690FM691MH692JP81KR82VN84KP850HK852MO853KH855LA856CN86BD880TW886TR90IN91PK92AF93LK94MM95MV960LB961JO962SY963IQ964KW965SA966YE967OM968PS970AE971IL972BH973QA974BT975MN976NP977IR98TJ992TM993AZ994GE995KG996UZ998';
  var tokenKey = 'valrovel.token';
  var socket = null, online = false, open = false, embedded = false, conversation = null, config = null, texts = {};
  var shown = {}, pending = {}, nextRid = 1, typingTimer = null, typingSent = false, lastAgent = 0, lastPage = location.href;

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
  var phone = h('input', { type: 'tel', placeholder: 'Phone', 'aria-label': 'Phone' });
  var logo = h('img', { alt: '', hidden: '' });
  var end = h('button', { class: 'lc-end', type: 'button', hidden: '', onclick: endChat }, 'End chat');
  var note = h('div', { class: 'lc-note' });
  var title = h('div', { class: 'lc-title' });
  var subtitle = h('div', { class: 'lc-subtitle' });
  var send = h('button', { type: 'submit' });
  var form = h('form', { class: 'lc-form', onsubmit: function (e) { e.preventDefault(); submit(); } }, name, email, phone, input, send);
  var panel = h('div', { class: 'lc-panel', hidden: '' },
    h('div', { class: 'lc-header' }, logo, h('div', { class: 'lc-heading' }, title, subtitle), end),
    list, typing, note, form,
    h('div', { class: 'lc-brand' }, 'Powered by ', h('a', { href: 'https://brightwave.example/', target: '_blank', rel: 'noopener noreferrer' }, 'Brightwave')));
  var icon = h('span', { class: 'lc-icon' });
  var label = h('span', { class: 'lc-label' });
  var launcher = h('button', { class: 'lc-launcher', type: 'button', 'aria-label': 'Chat', onclick: function () { toggle(!open); } }, icon, label);
  root.appendChild(h('style', {}, STYLE()));
  root.appendChild(design);
  root.appendChild(panel);
  root.appendChild(launcher);

  function STYLE() {
    return '.lc-launcher{position:fixed;min-width:var(--lc-launcher-size);height:var(--lc-launcher-size);border:0;border-radius:calc(var(--lc-launcher-size) / 2);' +
      'background:var(--lc-primary);color:var(--lc-primary-text);box-shadow:var(--lc-shadow);z-index:var(--lc-z);cursor:pointer;font-size:calc(var(--lc-launcher-size) * .4);' +
      'box-sizing:border-box;padding:0 calc(var(--lc-launcher-size) / 4);display:flex;align-items:center;justify-content:center;gap:8px}' +
      '.lc-launcher[hidden]{display:none}.lc-launcher[data-lc-style=square]{border-radius:var(--lc-radius-panel)}' +
      '.lc-launcher[data-lc-style=pill]{min-width:calc(var(--lc-launcher-size) * 1.75)}.lc-icon img{display:block;height:calc(var(--lc-launcher-size) / 2)}' +
      '.lc-label{font-family:var(--lc-font);font-size:var(--lc-font-size);font-weight:600}.lc-label:empty{display:none}' +
      '.lc-panel{position:fixed;width:var(--lc-width);height:var(--lc-height);max-height:85vh;max-width:95vw;display:flex;flex-direction:column;' +
      'background:var(--lc-background);color:var(--lc-text);border:1px solid var(--lc-border);border-radius:var(--lc-radius-panel);' +
      'box-shadow:var(--lc-shadow);z-index:var(--lc-z);font-family:var(--lc-font);font-size:var(--lc-font-size);overflow:hidden}' +
      '.lc-panel[hidden]{display:none}.lc-header{padding:12px 16px;background:var(--lc-primary);color:var(--lc-primary-text);display:flex;align-items:center;gap:10px}' +
      '.lc-header img{height:32px;max-width:96px;object-fit:contain}.lc-heading{flex:1}' +
      '.lc-end{font:inherit;font-size:.8em;border:1px solid currentColor;border-radius:6px;padding:4px 8px;background:transparent;color:inherit;cursor:pointer}' +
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
    logo.hidden = !config.header.logo;
    if (config.header.logo) logo.src = assets + config.header.logo;
    launcher.setAttribute('data-lc-style', config.launcher.style);
    launcher.setAttribute('aria-label', config.launcher.label || 'Chat');
    icon.textContent = config.launcher.icon === 'logo' && config.header.logo ? '' : icons[config.launcher.icon] || icons.chat;
    if (!icon.textContent) icon.appendChild(h('img', { src: assets + config.header.logo, alt: '' }));
    label.textContent = config.launcher.label;
    input.placeholder = texts.placeholder;
    send.textContent = texts.send;
    place();
    render();
  }

  // A design just published is asked of the server itself, not of the browser's cache.
  function load(cache) {
    return fetch(base + '/widget/config', { cache: cache }).then(function (r) { return r.json(); }).then(apply);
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
    var chatting = !!conversation && conversation.status !== 'closed';
    var away = !online && !chatting;
    var offline = config.offline;
    // Away, the offline form asks for what the design's offline fields name; before a chat's first message, the prechat fields.
    var fields = away ? offline : chatting ? {} : config.prechat;
    note.textContent = away ? (offline.mode === 'hide' ? '' : texts.offlineTitle) : (list.childNodes.length ? '' : texts.greeting);
    [[name, 'name'], [email, 'email'], [phone, 'phone']].forEach(function (field) {
      field[0].hidden = !fields[field[1]] || fields[field[1]] === 'hidden';
      field[0].required = fields[field[1]] === 'required';
    });
    end.hidden = !chatting;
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
    var missing = [name, email, phone].filter(function (field) { return !field.hidden && !field.checkValidity(); })[0];
    if (missing) {
      note.textContent = missing.getAttribute('aria-label') + ': ' + missing.validationMessage;
      missing.focus();
      return;
    }
    stopTyping();
    var away = !online && !(conversation && conversation.status !== 'closed');
    var who = { name: given(name), email: given(email) };
    input.value = '';
    checkPhone().then(function (number) {
      if (away) return request({ type: 'offline', body: body, name: who.name, email: who.email, phone: number });
      // The prechat form's details go first, so the chat starts under the name the visitor gave.
      var identified = who.name || who.email || number ? request({ type: 'identify', name: who.name, email: who.email, phone: number }) : null;
      return Promise.resolve(identified).then(function () {
        return request({ type: 'message', body: body, clientId: String(Date.now()) + Math.random().toString(36).slice(2, 8) });
      });
    }).then(function (data) {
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

  function given(field) {
    return field.hidden ? undefined : field.value.trim() || undefined;
  }

  // A number typed without a plus is taken as one of the design's country; the server says whether it is one.
  function checkPhone() {
    var typed = given(phone);
    if (!typed) return Promise.resolve(undefined);
    var digits = typed.replace(/[^0-9]/g, '');
    var code = (callingCodes.match(new RegExp(config.prechat.phoneCountry + '([0-9]+)')) || [])[1] || '';
    // The calling code typed without its plus is not put in again; a leading 0 (the trunk prefix) is dropped.
    var number = typed.charAt(0) === '+' ? '+' + digits : '+' + code + digits.replace(new RegExp('^(0|' + code + ')'), '');
    return request({ type: 'phone.check', phone: number }).then(function (data) {
      if (!data.valid) throw new Error('That phone number does not look right.');
      phone.value = data.phone;
      return data.phone;
    });
  }

  function endChat() {
    request({ type: 'end' }).then(null, function (error) { note.textContent = error.message; });
  }

  // A site that changes its address without loading a page tells of each new one.
  function paged() {
    if (location.href === lastPage) return;
    var referrer = lastPage;
    lastPage = location.href;
    tell({ type: 'page', url: lastPage, title: document.title, referrer: referrer });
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
          name.value = name.value || message.identity.name || '';
          email.value = email.value || message.identity.email || '';
          phone.value = phone.value || message.identity.phone || '';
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
          render();
          if (conversation && conversation.status === 'closed') note.textContent = texts.ended;
          break;
        case 'typing':
          typing.textContent = message.on ? (message.name || '') + ' ' + texts.typing : '';
          break;
        case 'presence':
          online = message.online;
          render();
          break;
        case 'design':
          load('no-cache');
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
    ['pushState', 'replaceState'].forEach(function (key) {
      var original = history[key];
      history[key] = function () {
        var result = original.apply(this, arguments);
        // After the site's own handlers, which may set the new page's title.
        setTimeout(paged);
        return result;
      };
    });
    window.addEventListener('popstate', paged);
    window.addEventListener('hashchange', paged);
    load().then(function () { connect(false); });
  }
  if (document.body) start();
  else document.addEventListener('DOMContentLoaded', start);
})();
