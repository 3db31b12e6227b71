/* Light or dark, as the agent chose it on this browser, else as the system has it. */
(function () {
  var chosen = null;
  try { chosen = window.localStorage.getItem('chat.theme'); } catch (e) { /* no storage */ }
  var dark = chosen ? chosen === 'dark' : window.matchMedia('(prefers-color-scheme: dark)').matches;
  document.documentElement.setAttribute('data-theme', dark ? 'dark' : 'light');
})();
