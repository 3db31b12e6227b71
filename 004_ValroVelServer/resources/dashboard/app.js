/* The agent's dashboard: sign in (or the first-run setup), the conversations, and talking in them, over the
   server's /api and its /agent WebSocket. */
(function () {
  'use strict';
  var $ = function (id) { return document.getElementById(id); };
  var token = null, socket = null, me = null, current = null, conversations = {}, agents = [], shown = {};
  var pending = {}, nextRid = 1, typingTimer = null, typingOn = false;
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

  function say(form, text) { form.querySelector('.error').textContent = text; }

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
      request('auth', { token: token, status: 'online', client: 'dashboard' }).then(function (data) {
        me = data.agent;
        $('me').textContent = me.displayName;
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
        request('agents.list').then(function (d) { agents = d.agents; fillAgents(); });
        break;
      case 'session.ended':
        signedOut();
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
  }

  function fillAgents() {
    var select = $('transferTo');
    select.textContent = '';
    agents.filter(function (a) { return me && a.id !== me.id && !a.disabled; }).forEach(function (a) {
      var option = document.createElement('option');
      option.value = a.id;
      option.textContent = a.displayName;
      select.appendChild(option);
    });
  }

  function addMessage(m) {
    // The reply to a send and the broadcast of it are the same message.
    if (shown[m.id]) return;
    shown[m.id] = true;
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
    box.appendChild(div);
    box.scrollTop = box.scrollHeight;
  }

  function download(id) {
    fetch('files/' + id, { headers: { Authorization: 'Bearer ' + token } })
      .then(function (r) { return r.blob(); })
      .then(function (blob) { window.open(URL.createObjectURL(blob)); });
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
    stopTyping();
    $('text').value = '';
    request('message.send', { conversationId: current.id, body: text, clientId: String(Date.now()) })
      .then(function (data) { addMessage(data.message); }, function (error) { $('text').value = text; window.alert(error.message); });
  });

  if (token) connect(); else showSignIn();
})();
