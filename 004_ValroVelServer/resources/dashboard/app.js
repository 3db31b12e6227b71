/* The agent's dashboard: sign in (or the first-run setup), the conversations, and talking in them, over the
   server's /api and its /agent WebSocket; the other screens (visitors, canned answers, and the administrators'
   own) below. */
(function () {
  'use strict';
  var $ = function (id) { return document.getElementById(id); };
  var token = null, socket = null, me = null, current = null, conversations = {}, agents = [], shown = {};
  var pending = {}, nextRid = 1, typingTimer = null, typingOn = false;
  var view = 'chats', refresh = null, canned = [], cannedUsed = null, shownVisitor = null, server = {};
  try { token = window.localStorage.getItem('chat.token'); } catch (e) { /* no storage */ }

  function api(action, body) {
    var headers = { 'Content-Type': 'application/json' };
    if (token) headers.Authorization = 'Bearer ' + token;
    return fetch('api/' + action, { method: 'POST', headers: headers, body: JSON.stringify(body || {}) })
      .then(function (r) { return r.json(); })
      .then(function (answer) { if (!answer.ok) throw new Error(answer.error.message); return answer.data; });
  }

  function request(type, body) {
    var message = Object.assign({ type: type, rid: String(nextRid++) }, body || {});
    return new Promise(function (resolve, reject) {
      if (!socket || socket.readyState !== 1) return reject(new Error('Not connected.'));
      pending[message.rid] = { resolve: resolve, reject: reject };
      socket.send(JSON.stringify(message));
    });
  }

  function say(form, text, done) {
    var line = form.querySelector('.error');
    line.textContent = text;
    line.classList.toggle('done', !!done);
  }

  function showSignIn() {
    $('app').hidden = true;
    $('signin').hidden = false;
    api('setup.get').then(function (state) {
      $('setup').hidden = !state.open;
      $('login').hidden = state.open;
    });
  }

  $('login').addEventListener('submit', function (e) {
    e.preventDefault();
    var form = e.target;
    api('login', { username: form.username.value, password: form.password.value, client: 'dashboard' })
      .then(function (data) { signedIn(data.token); }, function (error) { say(form, error.message); });
  });

  $('setup').addEventListener('submit', function (e) {
    e.preventDefault();
    var form = e.target;
    api('setup', { code: form.code.value.trim(), username: form.username.value, password: form.password.value })
      .then(function () { return api('login', { username: form.username.value, password: form.password.value, client: 'dashboard' }); })
      .then(function (data) { signedIn(data.token); }, function (error) { say(form, error.message); });
  });

  function signedIn(newToken) {
    token = newToken;
    try { window.localStorage.setItem('chat.token', token); } catch (e) { /* kept for this page */ }
    connect();
  }

  function signedOut() {
    token = null;
    try { window.localStorage.removeItem('chat.token'); } catch (e) { /* nothing kept */ }
    if (socket) { socket.onclose = null; socket.close(); socket = null; }
    show('chats');
    $('notice').hidden = true;
    say($('login'), '');
    showSignIn();
  }

  $('signout').addEventListener('click', function () {
    request('logout').then(signedOut, signedOut);
  });

  function connect() {
    var url = new URL('agent', location.href);
    url.protocol = url.protocol === 'https:' ? 'wss:' : 'ws:';
    socket = new WebSocket(url);
    socket.onopen = function () {
      request('auth', { token: token, status: $('presence').value, client: 'dashboard' }).then(function (data) {
        me = data.agent;
        server = data.server;
        $('me').textContent = me.displayName;
        $('presence').value = data.agent.status;
        showAvailability(data.availability);
        document.querySelectorAll('.admin').forEach(function (e) { e.hidden = me.role !== 'admin'; });
        loadCanned();
        $('signin').hidden = true;
        $('app').hidden = false;
        loadList();
        request('agents.list').then(function (d) { agents = d.agents; fillAgents(); });
      }, function () { signedOut(); });
    };
    socket.onmessage = function (event) { receive(JSON.parse(event.data)); };
    socket.onclose = function () {
      Object.keys(pending).forEach(function (rid) { pending[rid].reject(new Error('The connection was lost.')); });
      pending = {};
      if (token) setTimeout(connect, 3000);
    };
  }

  function receive(message) {
    switch (message.type) {
      case 'reply':
        var waiting = pending[message.rid];
        delete pending[message.rid];
        if (waiting) message.ok ? waiting.resolve(message.data) : waiting.reject(new Error(message.error.message));
        break;
      case 'conversation':
        if (message.conversation) { conversations[message.conversation.id] = message.conversation; renderList(); if (current && current.id === message.conversation.id) showHead(message.conversation); }
        break;
      case 'message':
        if (message.conversation) conversations[message.conversation.id] = message.conversation;
        renderList();
        if (current && message.message.conversationId === current.id) { addMessage(message.message); markRead(message.message.id); }
        break;
      case 'typing':
        if (current && message.conversationId === current.id && message.from === 'visitor') $('typing').textContent = message.on ? 'The visitor is typing...' : '';
        break;
      case 'conversation.deleted':
        delete conversations[message.conversationId];
        if (current && current.id === message.conversationId) closeView();
        renderList();
        break;
      case 'agents.changed':
        request('agents.list').then(function (d) { agents = d.agents; fillAgents(); again('agents'); });
        break;
      case 'presence':
        agents.forEach(function (a) { if (a.id === message.agentId) a.status = message.status; });
        if (me && message.agentId === me.id) $('presence').value = message.status;
        fillAgents();
        again('agents');
        break;
      case 'availability':
        showAvailability(message);
        break;
      case 'settings.changed':
        again('settings', message.settings);
        break;
      case 'server.changed':
        server = message.server;
        again('about');
        break;
      case 'message.status':
        var state = shown[message.messageId] && shown[message.messageId].querySelector('.state');
        if (state) state.textContent = message.delivery;
        break;
      case 'read':
        if (current && message.conversationId === current.id && message.by === 'visitor') seen(message.upTo);
        break;
      case 'notify':
        $('notice').hidden = false;
        $('notice').textContent = message.title + ': ' + message.body;
        $('notice').onclick = function (e) { e.preventDefault(); $('notice').hidden = true; show('chats'); open(message.conversationId); };
        break;
      case 'canned.changed':
        loadCanned();
        break;
      case 'design.changed':
        again('designs');
        break;
      case 'visitor.merged':
        if (shownVisitor === message.visitorId) shownVisitor = message.into;
        again('visitor');
        again('visitors');
        break;
      case 'visitor.online': case 'visitor.offline': case 'visitor.page': case 'visitor.updated':
        if (shownVisitor === (message.visitorId || message.visitor.id)) again('visitor');
        again('visitors');
        break;
      case 'session.ended':
        signedOut();
        say($('login'), message.reason);
        break;
    }
  }

  function loadList() {
    request('conversations.list', { filter: $('filter').value }).then(function (data) {
      conversations = {};
      data.conversations.forEach(function (c) { conversations[c.id] = c; });
      renderList();
    });
  }
  $('filter').addEventListener('change', loadList);

  function renderList() {
    var list = $('list');
    list.textContent = '';
    Object.keys(conversations).map(function (id) { return conversations[id]; })
      .sort(function (a, b) { return b.updatedAt - a.updatedAt; })
      .forEach(function (c) {
        var item = document.createElement('div');
        item.className = 'item' + (current && current.id === c.id ? ' current' : '');
        item.innerHTML = '<div class="who"></div><div class="what"></div>';
        item.querySelector('.who').textContent = c.visitorName + ' \u00b7 ' + c.status + (c.agentName ? ' \u00b7 ' + c.agentName : '');
        item.querySelector('.what').textContent = c.lastMessage ? c.lastMessage.body || '' : '';
        item.addEventListener('click', function () { open(c.id); });
        list.appendChild(item);
      });
  }

  function open(id) {
    request('conversation.get', { id: id }).then(function (data) {
      current = data.conversation;
      conversations[id] = data.conversation;
      $('messages').textContent = '';
      $('typing').textContent = '';
      shown = {};
      data.messages.slice().sort(function (a, b) { return a.id - b.id; }).forEach(addMessage);
      showHead(current);
      renderList();
      seen(current.lastReadVisitor);
      if (data.messages.length) markRead(Math.max.apply(null, data.messages.map(function (m) { return m.id; })));
    });
  }

  function closeView() {
    current = null;
    $('head').hidden = $('composer').hidden = true;
    $('messages').innerHTML = '<p class="empty">Pick a conversation.</p>';
  }

  function showHead(c) {
    current = c;
    $('head').hidden = false;
    $('title').textContent = c.visitorName + ' (' + c.channel + ', ' + c.status + ')';
    var closed = c.status === 'closed';
    $('accept').hidden = closed || c.agentId === me.id;
    $('close').hidden = closed;
    $('reopen').hidden = !closed;
    $('transfer').hidden = $('transferTo').hidden = closed;
    $('composer').hidden = closed;
    var admin = me.role === 'admin';
    $('archive').hidden = !admin || !closed || !!c.archivedAt;
    $('unarchive').hidden = !admin || !c.archivedAt;
    $('delete').hidden = !admin || !closed;
  }

  function fillAgents() {
    var select = $('transferTo');
    select.textContent = '';
    agents.filter(function (a) { return me && a.id !== me.id && !a.disabled; }).forEach(function (a) {
      var option = document.createElement('option');
      option.value = a.id;
      option.textContent = a.displayName + ' (' + a.status + ')';
      select.appendChild(option);
    });
  }

  function addMessage(m) {
    // The reply to a send and the broadcast of it are the same message.
    if (shown[m.id]) return;
    var box = $('messages');
    var empty = box.querySelector('.empty');
    if (empty) empty.remove();
    var div = document.createElement('div');
    div.className = 'msg ' + m.senderType;
    if (m.kind === 'attachment' && m.attachmentId) {
      var link = document.createElement('a');
      link.textContent = m.body;
      link.href = '#';
      link.addEventListener('click', function (e) { e.preventDefault(); download(m.attachmentId); });
      div.appendChild(link);
    } else {
      div.textContent = m.body || m.url || '';
    }
    shown[m.id] = div;
    // How far an agent's message got: the carrier's delivery, or seen by the visitor.
    if (m.senderType === 'agent') div.appendChild(el('small', { class: 'state' }, m.delivery || ''));
    box.appendChild(div);
    box.scrollTop = box.scrollHeight;
  }

  function download(id) {
    fetch('files/' + id, { headers: { Authorization: 'Bearer ' + token } })
      .then(function (r) { return r.blob(); })
      .then(function (blob) { window.open(URL.createObjectURL(blob)); });
  }

  function seen(upTo) {
    Object.keys(shown).forEach(function (id) {
      var state = shown[id].querySelector('.state');
      if (state && Number(id) <= upTo) state.textContent = 'seen';
    });
  }

  function markRead(upTo) {
    if (current) request('read', { conversationId: current.id, upTo: upTo }).catch(function () {});
  }

  function act(action, extra) {
    return function () {
      if (!current) return;
      request(action, Object.assign({ id: current.id }, extra ? extra() : {}))
        .then(function (data) { showHead(data.conversation); conversations[data.conversation.id] = data.conversation; renderList(); },
              function (error) { window.alert(error.message); });
    };
  }
  $('accept').addEventListener('click', act('conversation.accept'));
  $('close').addEventListener('click', act('conversation.close'));
  $('reopen').addEventListener('click', act('conversation.reopen'));
  $('transfer').addEventListener('click', act('conversation.transfer', function () { return { agentId: Number($('transferTo').value) }; }));
  $('archive').addEventListener('click', act('conversation.archive'));
  $('unarchive').addEventListener('click', act('conversation.archive', function () { return { archived: false }; }));
  $('delete').addEventListener('click', function () {
    if (current) request('conversation.delete', { id: current.id }).catch(function (error) { window.alert(error.message); });
  });
  $('presence').addEventListener('change', function () {
    request('presence.set', { status: $('presence').value }).catch(function (error) { window.alert(error.message); });
  });

  function showAvailability(a) {
    $('availability').textContent = 'Visitors see the chat ' + (a.online ? 'online' : 'offline') + (a.mode === 'always' ? ' (always)' : '');
  }

  function stopTyping() {
    clearTimeout(typingTimer);
    if (typingOn && current) request('typing', { conversationId: current.id, on: false }).catch(function () {});
    typingOn = false;
  }
  $('text').addEventListener('input', function () {
    if (!current) return;
    if (!typingOn) request('typing', { conversationId: current.id, on: true }).catch(function () {});
    typingOn = true;
    clearTimeout(typingTimer);
    typingTimer = setTimeout(stopTyping, 3000);
  });
  $('text').addEventListener('keydown', function (e) {
    if (e.key === 'Enter' && !e.shiftKey) { e.preventDefault(); $('composer').requestSubmit(); }
  });
  $('composer').addEventListener('submit', function (e) {
    e.preventDefault();
    var text = $('text').value.trim();
    if (!text || !current) return;
    // "/shortcut" alone is put in as its canned answer, to be sent as it is or changed first.
    var typed = canned.filter(function (c) { return c.shortcut && '/' + c.shortcut.toLowerCase() === text.toLowerCase(); })[0];
    if (typed) { cannedUsed = typed; $('text').value = typed.body; return; }
    stopTyping();
    $('text').value = '';
    // Sent as the canned answer when it went out as it was put in.
    var cannedId = cannedUsed && cannedUsed.body === text ? cannedUsed.id : null;
    cannedUsed = null;
    request('message.send', { conversationId: current.id, body: text, cannedId: cannedId, clientId: String(Date.now()) })
      .then(function (data) { addMessage(data.message); }, function (error) { $('text').value = text; window.alert(error.message); });
  });

  // --- the other screens: the same few helpers build each one's forms and tables ---

  function el(tag, attrs) {
    var node = document.createElement(tag);
    Object.keys(attrs || {}).forEach(function (key) {
      var value = attrs[key];
      if (typeof value === 'function') node.addEventListener(key, value);
      else if (key in node) node[key] = value;
      else node.setAttribute(key, value);
    });
    return add(node, [].slice.call(arguments, 2));
  }

  function add(node, children) {
    children.forEach(function (child) { if (Array.isArray(child)) add(node, child); else if (child != null) node.append(child); });
    return node;
  }

  // The node with the children given in place of its own.
  function put(node) {
    node.textContent = '';
    return add(node, [].slice.call(arguments, 1));
  }

  function text(value) { return value == null ? '' : value === true ? 'yes' : value === false ? 'no' : String(value); }
  function when(ms) { return ms ? new Date(ms).toLocaleString() : ''; }
  function button(label, click) { return el('button', { type: 'button', click: click }, label); }

  // A form of fields [name, label, type (or the choices), placeholder], filled from values. submit gets what was
  // entered and the button pressed; what it answers, or the server's error, is shown under the form.
  function form(fields, values, buttons, submit) {
    var f = el('form', { class: 'form', noValidate: true });
    fields.forEach(function (field) {
      var type = field[2] || 'text', input;
      if (Array.isArray(type)) input = el('select', { name: field[0] }, type.map(function (c) { return el('option', { value: c }, c || '(default)'); }));
      else input = el(type === 'textarea' ? 'textarea' : 'input', type === 'textarea' ? { name: field[0], rows: 4 } : { name: field[0], type: type });
      input.placeholder = field[3] || '';
      f.append(el('label', { class: type === 'checkbox' ? 'check' : '' }, type === 'checkbox' ? [input, field[1]] : [field[1], input]));
    });
    f.fill = function (values) {
      fields.forEach(function (field) {
        var input = f.elements[field[0]], value = values[field[0]];
        if (input.type === 'checkbox') input.checked = !!value;
        else if (input.type !== 'file') input.value = value == null ? '' : value;
      });
    };
    f.fill(values);
    f.append(el('div', {}, [].concat(buttons).map(function (label) { return el('button', { class: 'primary', value: label }, label); })), el('p', { class: 'error' }));
    f.addEventListener('submit', function (e) {
      e.preventDefault();
      var entered = {};
      fields.forEach(function (field) {
        var input = f.elements[field[0]];
        entered[field[0]] = input.type === 'checkbox' ? input.checked : input.type === 'file' ? input.files[0]
          : input.type === 'number' ? (input.value === '' ? null : Number(input.value)) : input.value;
      });
      say(f, '');
      Promise.resolve().then(function () { return submit(entered, f, e.submitter ? e.submitter.value : buttons); })
        .then(function (done) { say(f, done || 'Done.', true); }, function (error) { say(f, error.message); });
    });
    return f;
  }

  // A table of rows, a column for each [heading, the row's field or what to show of the row].
  function table(rows, columns) {
    if (!rows.length) return el('p', { class: 'none' }, 'None.');
    return el('table', {}, el('tr', {}, columns.map(function (c) { return el('th', {}, c[0]); })), rows.map(function (row) {
      return el('tr', {}, columns.map(function (c) {
        var value = typeof c[1] === 'function' ? c[1](row) : row[c[1]];
        return el('td', {}, value instanceof Node || Array.isArray(value) ? value : text(value));
      }));
    }));
  }

  // What something is, a line for each [label, value].
  function facts(pairs) {
    return el('dl', { class: 'facts' }, pairs.map(function (p) { return [el('dt', {}, p[0]), el('dd', {}, p[1] instanceof Node ? p[1] : text(p[1]))]; }));
  }

  // A list of records with a form to add one or to change the one picked: the canned answers, the agents.
  function records(page, o) {
    var list = el('div'), slot = el('div');
    function pick(row) {
      put(slot, el('h2', {}, row.id ? 'Change ' + o.name(row) : 'Add one'), form(o.fields(row), row, 'Save', function (v, f) {
        if (row.id) v.id = row.id;
        return o.save(v).then(function () { if (!row.id) f.fill(row); return 'Saved.'; });
      }));
    }
    refresh = function () {
      put(list, table(o.rows(), o.columns.concat([['', function (row) {
        return [button('Change', function () { pick(row); }), button('Delete', function () { doing(o.remove(row)); })];
      }]])));
    };
    page.append(list, button('Add one', function () { pick(o.fresh); }), slot);
    refresh();
    pick(o.fresh);
  }

  var screens = {};
  function show(name) {
    view = name;
    refresh = null;
    $('list').hidden = $('chat').hidden = $('filter').hidden = name !== 'chats';
    $('page').hidden = name === 'chats';
    document.querySelectorAll('#tabs button').forEach(function (b) { b.classList.toggle('current', b.dataset.view === name); });
    if (name === 'chats') return;
    var tab = document.querySelector('#tabs [data-view="' + name + '"]');
    put($('page'), el('h1', {}, tab ? tab.textContent : ''), el('p', { class: 'error' }));
    screens[name]($('page'));
  }
  $('tabs').addEventListener('click', function (e) { if (e.target.dataset.view) show(e.target.dataset.view); });

  // An event that changes what the screen in view shows.
  function again(name, data) { if (view === name && refresh) refresh(data); }
  // What a button in a list does; the server's refusal is shown at the top of the screen.
  function doing(promise) { return promise.then(null, function (error) { say($('page'), error.message); }); }

  screens.account = function (page) {
    page.append(facts([['Name', me.displayName], ['Username', me.username], ['Role', me.role]]), el('h2', {}, 'Change your password'),
      form([['current', 'Current password', 'password'], ['new', 'New password (10 characters or more)', 'password']], {}, 'Change the password', function (v, f) {
        return request('password.change', v).then(function () { f.reset(); return 'Changed: your other sign-ins have ended.'; });
      }));
  };

  function loadCanned() {
    request('canned.list').then(function (d) {
      canned = d.canned;
      put($('canned'), el('option', { value: '' }, 'Canned answer...'), canned.map(function (c, i) {
        return el('option', { value: i }, (c.shortcut ? '/' + c.shortcut + ' ' : '') + c.title);
      }));
      again('canned');
    });
  }
  $('canned').addEventListener('change', function () {
    cannedUsed = canned[$('canned').value] || null;
    if (cannedUsed) { $('text').value = cannedUsed.body; $('text').focus(); }
    $('canned').value = '';
  });

  screens.canned = function (page) {
    records(page, {
      fresh: {},
      rows: function () { return canned; },
      name: function (c) { return c.title; },
      columns: [['Title', 'title'], ['Shortcut', 'shortcut'], ['Category', 'category'], ['Answer', 'body']],
      fields: function () { return [['title', 'Title'], ['shortcut', 'Shortcut (typed after a slash)'], ['category', 'Category'], ['body', 'Answer', 'textarea']]; },
      save: function (v) { return request('canned.save', v); },
      remove: function (c) { return request('canned.delete', { id: c.id }); }
    });
  };

  screens.agents = function (page) {
    records(page, {
      fresh: { role: 'agent', receivesNew: true },
      rows: function () { return agents; },
      name: function (a) { return a.username; },
      columns: [['Username', 'username'], ['Name', 'displayName'], ['Role', 'role'], ['Presence', 'status'], ['Gets new chats', 'receivesNew'],
        ['Disabled', 'disabled'], ['Mobile', 'phone'], ['Last sign-in', function (a) { return when(a.lastLoginAt); }]],
      fields: function (a) {
        return (a.id ? [] : [['username', 'Username']]).concat([['displayName', 'Name'], ['password', a.id ? 'New password (empty keeps it)' : 'Password', 'password'],
          ['role', 'Role', ['agent', 'admin']], ['phone', 'Mobile number'], ['receivesNew', 'Gets new chats', 'checkbox'],
          ['smsRelay', 'Chats texted to the mobile', 'checkbox'], ['disabled', 'Disabled', 'checkbox']]);
      },
      save: function (v) { return request('agent.save', v); },
      remove: function (a) { return request('agent.delete', { id: a.id }); }
    });
  };

  // A conversation just started or picked: it is opened among the chats.
  function opened(data) { show('chats'); open(data.conversation.id); }

  function visitorTable(visitors) {
    return table(visitors, [['Name', 'displayName'], ['E-mail', 'email'], ['Phone', 'phone'],
      ['On the site', function (v) { return v.online ? (v.page && (v.page.title || v.page.url)) || true : false; }],
      ['Last seen', function (v) { return when(v.lastSeen); }],
      ['', function (v) { return button('Open', function () { shownVisitor = v.id; show('visitor'); }); }]]);
  }

  function activityTable(rows) {
    return table(rows, [['When', function (a) { return when(a.timestamp); }], ['What', 'type'], ['Page', function (a) { return a.title || a.url; }], ['Address', 'url']]);
  }

  screens.visitors = function (page) {
    var online = el('div'), found = el('div');
    page.append(el('h2', {}, 'On the site now'), online, el('h2', {}, 'Find someone who has been here'),
      form([['q', 'Name, e-mail address or phone number']], {}, 'Search', function (v) {
        return request('visitors.search', v).then(function (d) { put(found, visitorTable(d.visitors)); return d.visitors.length + ' found.'; });
      }), found, el('h2', {}, 'Text a phone number'),
      form([['phone', 'Phone number'], ['body', 'Message', 'textarea']], {}, 'Start the text chat', function (v) { return request('sms.start', v).then(opened); }));
    refresh = function () { request('visitors.online').then(function (d) { put(online, visitorTable(d.visitors)); }); };
    refresh();
  };

  screens.visitor = function (page) {
    var body = el('div');
    page.append(body);
    refresh = function () {
      request('visitor.get', { id: shownVisitor }).then(function (d) {
        var v = d.visitor, rows = d.activity, activity = el('div'), visit = el('div');
        function showActivity(more) {
          put(activity, activityTable(rows), more ? button('Older', function () {
            doing(request('visitor.activity', { id: v.id, before: rows[rows.length - 1].id }).then(function (a) { rows = rows.concat(a.activity); showActivity(a.hasMore); }));
          }) : null);
        }
        showActivity(rows.length === 50);
        page.firstChild.textContent = v.displayName;
        put(body, facts([['E-mail', v.email], ['Phone', v.phone], ['On the site', v.online ? (v.page && v.page.url) || true : false], ['Address', v.ip],
          ['Browser', v.userAgent], ['Language', v.language], ['Time zone', v.timezone], ['First seen', when(v.firstSeen)], ['Last seen', when(v.lastSeen)], ['Pages seen', v.pageViews]]),
          el('h2', {}, 'Start a conversation'),
          form([['body', 'Message', 'textarea']], {}, 'Start it', function (f) { return request('conversation.start', { visitorId: v.id, body: f.body }).then(opened); }),
          el('h2', {}, 'Conversations'),
          table(d.conversations, [['Started', function (c) { return when(c.createdAt); }], ['By', 'channel'], ['Status', 'status'], ['Agent', 'agentName'],
            ['Last message', function (c) { return c.lastMessage && c.lastMessage.body; }], ['', function (c) { return button('Open', function () { opened({ conversation: c }); }); }]]),
          el('h2', {}, 'Visits'),
          table(d.visits, [['Started', function (x) { return when(x.startedAt); }], ['Came to', function (x) { return x.landingTitle || x.landingUrl; }], ['From', 'referrer'], ['Pages', 'pages'],
            ['', function (x) {
              return button('What they did', function () {
                doing(request('visit.activity', { id: x.id }).then(function (a) { put(visit, el('h2', {}, 'The visit of ' + when(x.startedAt)), activityTable(a.activity)); }));
              });
            }]]),
          visit, el('h2', {}, 'What they did'), activity, el('h2', {}, 'Who may be the same person'),
          table(d.matches, [['Name', function (m) { return m.visitor.displayName; }], ['Shares', function (m) { return m.reasons.map(function (r) { return r.kind + ' ' + r.value; }).join(', '); }],
            ['Conversations', 'conversations'], ['', function (m) { return button('Merge into this one', function () { doing(request('visitor.merge', { id: m.visitor.id, into: v.id })); }); }]]));
      }, function (error) { say(page, error.message); });
    };
    refresh();
  };

  screens.settings = function (page) {
    var network = el('div'), config = el('div');
    var settings = form([['availability', 'The chat shows online', ['presence', 'always']], ['linkDefault', 'Links open', ['newtab', 'push']],
      ['autoCloseWebMinutes', 'Web chats close after so many idle minutes (0: never)', 'number'], ['autoCloseSmsMinutes', 'Text chats close after so many idle minutes (0: never)', 'number'],
      ['continueDays', 'Days a visitor can take a chat up again', 'number'], ['smsAutoReply', 'Automatic answer to a text', 'textarea'],
      ['receiptsDelivery', 'Delivery receipts in the widget', 'checkbox'], ['receiptsRead', 'Read receipts in the widget', 'checkbox']], {}, 'Save the settings', function (v) {
      return request('settings.set', v).then(function () { return 'Saved.'; });
    });
    page.append(settings, el('h2', {}, 'Where you connect from'), network, el('h2', {}, 'The server'), config);
    refresh = function (changed) { settings.fill(changed); };
    request('settings.get').then(function (d) { settings.fill(d.settings); });
    request('network.get').then(function (d) {
      put(network, facts([['Your address', d.address + (d.proxied ? ' (through a proxy)' : '')], ['Over HTTPS', d.https], ['Trusted proxies', d.trustedProxies],
        ['Behind Cloudflare', d.cloudflare], ['Agents may connect from', d.agentsAllow]]));
    });
    request('config.get').then(function (d) {
      // Only what was changed is sent; a field emptied goes back to its default.
      var was = {};
      d.settings.forEach(function (s) { was[s.key] = s.value == null ? '' : s.value; });
      var f = form(d.settings.map(function (s) {
        return [s.key, s.key + ' (' + s.source + '): ' + s.description, s.kind === 'bool' ? ['', 'true', 'false'] : s.choices ? [''].concat(s.choices) : s.secret ? 'password' : 'text',
          s.secret && s.set ? '(set)' : s.default];
      }), was, 'Save the server settings', function (v) {
        var values = {};
        Object.keys(v).forEach(function (key) { if (v[key] !== was[key]) values[key] = v[key]; });
        return request('config.set', { values: values }).then(function (answer) {
          answer.settings.forEach(function (s) { was[s.key] = s.value == null ? '' : s.value; });
          f.fill(was);
          return answer.done;
        });
      });
      put(config, f);
    });
  };

  // The preview page says when it is ready, and is then handed the design to show.
  window.addEventListener('message', function (e) { if (e.origin === location.origin && e.data && e.data.previewReady) again('designs'); });

  screens.designs = function (page) {
    var list = el('div'), assets = el('div'), frame = el('iframe', { class: 'preview', src: 'preview', title: 'The widget on a page' });
    var editor = form([['note', 'Note'], ['config', 'The design (JSON)', 'textarea']], {}, ['Preview', 'Save', 'Save and publish'], function (v, f, pressed) {
      var config = JSON.parse(v.config || 'null');
      if (pressed === 'Preview') return request('design.preview', { config: config }).then(function (d) { preview(d); return (d.problems.join(' ') || 'Shown in the preview.') + kept(d); });
      return request('design.save', { config: config, note: v.note, publish: pressed === 'Save and publish' }).then(function (d) {
        loadList();
        return 'Saved as version ' + d.design.version + (d.design.status === 'published' ? ', and published.' : '.') + kept(d);
      });
    });
    // What the licence shows at the built-in design's values, whatever the design says.
    function kept(d) { return d.locked.length ? ' The licence keeps these at their defaults: ' + d.locked.join(', ') + '.' : ''; }
    editor.elements.config.rows = 16;
    function edit(d) { editor.fill({ note: d.design ? d.design.note : 'From the built-in design', config: JSON.stringify(d.design ? d.design.config : d.config, null, 2) }); }
    function preview(d) { frame.contentWindow.postMessage({ design: { config: d.effective, css: d.css } }, location.origin); }
    function loadList() {
      request('design.list').then(function (d) {
        put(list, table(d.designs, [['Version', 'version'], ['Status', 'status'], ['Note', 'note'], ['By', 'createdBy'],
          ['Saved', function (x) { return when(x.createdAt); }], ['Published', function (x) { return when(x.publishedAt); }],
          ['', function (x) {
            return [button('Edit', function () { doing(request('design.get', { id: x.id }).then(edit)); }),
              button('Publish', function () { doing(request('design.publish', { id: x.id })); }),
              button('Delete', function () { doing(request('design.delete', { id: x.id }).then(loadList)); })];
          }]]));
      });
    }
    function loadAssets() {
      request('asset.list').then(function (d) {
        put(assets, table(d.assets, [['Name', 'name'], ['File', function (a) { return el('a', { href: a.url, target: '_blank' }, a.fileName); }],
          ['Type', 'contentType'], ['Bytes', 'size'], ['', function (a) { return button('Delete', function () { doing(request('asset.delete', { id: a.id }).then(loadAssets)); }); }]]));
      });
    }
    // The published design, as the widget is served it.
    refresh = function () {
      loadList();
      request('design.get').then(function (d) { return request('design.preview', { config: d.design.config }); }).then(preview);
    };
    page.append(list, button('Start from the built-in design', function () { doing(request('design.default').then(edit)); }), el('h2', {}, 'Edit'), editor,
      el('h2', {}, 'Preview'), frame, el('h2', {}, 'Pictures for designs'), assets,
      form([['file', 'A PNG, JPEG, GIF or WebP picture', 'file']], {}, 'Upload', function (v) {
        return new Promise(function (resolve) {
          if (!v.file) return resolve(null);
          var reader = new FileReader();
          reader.onload = function () { resolve(reader.result.split(',')[1]); };
          reader.readAsDataURL(v.file);
        }).then(function (data) { return request('asset.upload', { name: v.file ? v.file.name : '', data: data }); }).then(function () { loadAssets(); return 'Uploaded.'; });
      }));
    request('design.get').then(edit);
    refresh();
    loadAssets();
  };

  screens.audit = function (page) {
    var rows = [], box = el('div');
    function more(before) {
      request('audit.list', { before: before }).then(function (d) {
        rows = rows.concat(d.entries);
        put(box, table(rows, [['When', function (e) { return when(e.timestamp); }], ['Who', 'agentName'], ['What', 'action'], ['Detail', 'detail'], ['From', 'ip']]),
          d.hasMore ? button('Older', function () { more(rows[rows.length - 1].id); }) : null);
      }, function (error) { say(page, error.message); });
    }
    page.append(box);
    more(null);
  };

  screens.about = function (page) {
    var state = el('div'), agreement = el('div');
    function showText(d) { put(agreement, el('h2', {}, d.title + ' (' + d.date + ')'), el('pre', { class: 'text' }, d.text)); }
    refresh = function () {
      request('license.get').then(function (d) {
        var l = d.license, a = d.agreement;
        put(state, facts([['Server version', server.version], ['Licence', l.tierName + (l.valid ? '' : ' (' + l.reason + ')')], ['Licensed to', l.licensee],
          ['Agents', l.agentsInUse + ' of ' + (l.agents < 0 ? 'any number' : l.agents)], ['Texting', l.features.sms], ['Own design', l.features.design],
          ['Renew by', when(l.renewBy)], ['Last checked', when(l.lastCheck)], ['This machine', d.machine.fingerprint],
          ['Agreement', a.title + ' of ' + a.date + (a.accepted ? ', accepted' : ', not accepted here yet')], ['Licence portal', d.portal]]),
          el('h2', {}, 'Seats in use'),
          table(d.seats, [['Agent', 'displayName'], ['Role', 'role'], ['Since', function (s) { return when(s.since); }], ['Through', 'via'],
            ['', function (s) { return s.agentId === me.id ? '' : button('Release the seat', function () { doing(request('seat.release', { agentId: s.agentId }).then(refresh)); }); }]]));
      }, function (error) { say(page, error.message); });
    };
    page.append(state, el('h2', {}, 'Activate a subscription'),
      form([['email', 'E-mail address of the licence portal account'], ['key', 'Licence key'], ['name', 'A name for this server (may be left empty)'],
        ['accept', 'I accept the licence agreement', 'checkbox']], {}, 'Activate', function (v) {
        return request('license.activate', v).then(function () { refresh(); return 'Activated.'; });
      }),
      el('h2', {}, 'The licence held here'),
      form([['force', 'Deactivate even when the licence server cannot be reached', 'checkbox']], {}, ['Refresh', 'Deactivate'], function (v, f, pressed) {
        return request(pressed === 'Refresh' ? 'license.refresh' : 'license.deactivate', v).then(function () { refresh(); });
      }),
      el('h2', {}, 'The agreement'),
      button('Read the licence agreement', function () { doing(request('license.agreement').then(showText)); }),
      button('Third-party notices', function () { doing(request('license.agreement', { thirdParty: true }).then(showText)); }), agreement);
    refresh();
  };

  screens.sms = function (page) {
    var state = el('div'), usage = el('div');
    var settings = form([['enabled', 'Texting on', 'checkbox'], ['accountSid', 'Twilio account SID'], ['authToken', 'Auth token (empty keeps it)', 'password'],
      ['from', 'Number to send from'], ['messagingServiceSid', 'Or a messaging service SID'], ['lookup', 'Check numbers with Twilio Lookup', 'checkbox']], {},
      ['Save', 'Test the account'], function (v, f, pressed) {
        if (!v.authToken) delete v.authToken;
        if (pressed === 'Save') return request('sms.settings.set', v).then(function (d) { fill(d); return 'Saved.'; });
        return request('sms.test', { accountSid: v.accountSid, authToken: v.authToken }).then(function (d) {
          if (!d.ok) throw new Error(d.message);
          return 'The account answers: ' + d.friendlyName + ' (' + d.status + ').';
        });
      });
    function fill(d) {
      settings.fill(d.settings);
      put(state, facts([['The licence includes texting', d.licensed], ['Texting works now', d.active],
        ['Auth token', d.settings.authTokenSet ? 'set, ending ' + d.settings.authTokenHint : 'not set'],
        ['Twilio sends texts to', d.webhookUrl || 'needs server.public_url'], ['... and delivery to', d.statusUrl]]));
    }
    page.append(state, settings, el('h2', {}, 'Texts sent'), form([['days', 'Days back', 'number'], ['refresh', 'Ask Twilio again', 'checkbox']], { days: 30 }, 'Show', function (v) {
      return request('sms.usage', v).then(function (d) {
        if (!d.ok) throw new Error(d.message);
        put(usage, table(d.records, [['What', 'description'], ['Count', 'count'], ['Price', function (r) { return r.price + ' ' + r.priceUnit; }]]));
      });
    }), usage);
    request('sms.settings.get').then(fill);
  };

  screens.updates = function (page) {
    var state = el('div');
    var f = form([['automatic', 'Install updates by themselves', 'checkbox']], {}, ['Save', 'Look now', 'Install'], function (v, f, pressed) {
      return request(pressed === 'Save' ? 'update.set' : pressed === 'Install' ? 'update.install' : 'update.check', v).then(function (d) { fill(d.update); });
    });
    function fill(u) {
      f.fill(u);
      put(state, facts([['This version', u.current], ['Available', u.available || 'none known'], ['What is new', u.notes], ['Last looked', when(u.checkedAt)],
        ['Problem', u.problem], ['Installing', u.installing], ['Can install from here', u.canInstall || u.how], ['Last install', u.last ? u.last + ' (' + when(u.lastAt) + ')' : '']]));
    }
    page.append(state, f);
    request('update.get').then(function (d) { fill(d.update); }, function (error) { say(page, error.message); });
  };

  if (token) connect(); else showSignIn();
})();
