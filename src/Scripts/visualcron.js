// The script of Home/Index: joins the page's session to the hub, answers its pushes and drives
// the grid reads. Grids are plain tables whose <th data-field> cells name the row properties.
(function ($) {
  var body = $('body'), root = body.attr('data-root') || '/', session = body.attr('data-session');
  var conn = $.hubConnection(root + 'signalr', { useDefaultPath: false }), hub = conn.createHubProxy('visualCron');
  var cur = { server: null, job: null, task: null };
  var out = null, hist = null, settings = null, handlers = {}, popups = [], popupBusy = false, popupTimer, started = false;

  function url(action) { return root + 'Home/' + action; }
  function esc(v) { return String(v == null ? '' : v).replace(/[&<>"']/g, function (c) { return '&#' + c.charCodeAt(0) + ';'; }); }
  function msg(text) { $('#message').text(text || '').prop('hidden', !text); }
  function chk(sel) { return $(sel).prop('checked'); }
  function pad(n) { return (n < 10 ? '0' : '') + n; }
  function ymd(d) { return d.getFullYear() + '-' + pad(d.getMonth() + 1) + '-' + pad(d.getDate()); }
  function byKey(t, v) { return $(t).find('tbody tr').filter(function () { return $(this).attr('data-key') === String(v); }); }
  function srv(id) { return $('#servers .server').filter(function () { return $(this).attr('data-server-id') === id; }); }
  function rowOf(el) { var tr = $(el).closest('tr'); return (tr.closest('table').data('rows') || [])[tr.attr('data-i')]; }
  function win() { return $('#window .win'); }
  function clear(t) { render(t, []); pager($(t), 0, 0); }

  // Every hub call goes through here so that a failure is shown instead of lost.
  function call(name) {
    return hub.invoke.apply(hub, arguments).fail(function (e) { msg(name + ': ' + (e && e.message || e)); });
  }

  // ---- tables and grids ----
  function cell(th, row) {
    var v = row[th.attr('data-field')], img = th.attr('data-img'), end = th.attr('data-img-end');
    if (v == null) v = '';
    if (img != null) return v === '' && !end ? '' : '<img alt="" src="' + esc(img + v + (end || '')) + '">';
    if (th.is('[data-link]')) return '<a href="#" class="cell-link" data-type="' + th.attr('data-link') + '">' + esc(v) + '</a>';
    // The server builds some cells as <img> tags, so those are HTML by design.
    return th.is('[data-html]') ? String(v) : esc(v);
  }

  function render(t, rows) {
    t = $(t);
    var ths = t.find('thead th'), key = t.attr('data-key');
    t.data('rows', rows);
    t.find('tbody').html($.map(rows, function (row, i) {
      return '<tr data-i="' + i + '"' + (key ? ' data-key="' + esc(row[key]) + '"' : '') + '>' + ths.map(function () {
        var th = $(this);
        return '<td' + (th.hasClass('hid') ? ' class="hid"' : '') + '>' + cell(th, row) + '</td>';
      }).get().join('') + '</tr>';
    }).join(''));
  }

  function pager(t, pages, total) {
    var pg = t.next('.pager'), page = t.data('page') || 1;
    if (!pg.length) {
      pg = $('<div class="pager"><button type="button" class="pg-prev">&lt;</button> <span class="pg-info"></span> ' +
        '<button type="button" class="pg-next">&gt;</button></div>').insertAfter(t);
    }
    pg.find('.pg-info').text(pages ? 'Page ' + page + ' of ' + pages + ' (' + total + ' rows)' : total + ' rows');
    pg.find('.pg-prev').prop('disabled', page <= 1);
    pg.find('.pg-next').prop('disabled', !pages || page >= pages);
  }

  // Reads one page in Kendo's request format (page, pageSize, sort "Field-asc"); a failed or
  // empty answer (the readers return nothing on an error) shows as no rows.
  function load(t, params, page) {
    t = $(t);
    if (params) t.data('params', params);
    if (page) t.data('page', page);
    var p = $.extend({}, t.data('params')), tree = t.is('[data-tree]'), size = +(t.attr('data-page-size') || 20);
    if (!tree) {
      p.page = t.data('page') || 1;
      p.pageSize = size;
      if (t.data('sort')) p.sort = t.data('sort');
    }
    return $.ajax({ url: t.attr('data-url'), type: tree ? 'GET' : 'POST', data: p, dataType: 'json', cache: false })
      .then(null, function () { return $.Deferred().resolve(null); })
      .then(function (r) {
        var rows = (r ? ($.isArray(r) ? r : r.Data) : null) || [], total = r && !$.isArray(r) ? r.Total : rows.length;
        var pages = tree ? 0 : Math.max(1, Math.ceil(total / size));
        if (!tree && !rows.length && p.page > 1) return load(t, null, pages);
        render(t, rows);
        pager(t, pages, total);
        return rows;
      });
  }

  $(document).on('click', '.pg-prev, .pg-next', function () {
    var t = $(this).closest('.pager').prev('table');
    load(t, null, Math.max(1, (t.data('page') || 1) + ($(this).hasClass('pg-next') ? 1 : -1)));
  });

  $(document).on('click', 'table.grid:not([data-tree]) th[data-field]', function () {
    var f = $(this).attr('data-field'), t = $(this).closest('table');
    t.data('sort', t.data('sort') === f + '-asc' ? f + '-desc' : f + '-asc');
    load(t, null, 1);
  });

  // ---- column settings (grid type 0 = jobs, 1 = tasks); order is 1-based, 0 means not set ----
  function apply(t, list) {
    var box = t.prev('.colset');
    $.each(list || [], function (i, s) {
      var th = t.find('thead th').filter(function () { return $(this).attr('data-field') === s.Name; });
      if (!th.length) return;
      if (s.Visibility != null) th.toggleClass('hid', !!s.Visibility);
      if (s.Width) th.css('width', s.Width + 'px');
      if (s.Index > 0) {
        var others = t.find('thead th').not(th), at = others.eq(s.Index - 1);
        th.detach();
        if (at.length) th.insertBefore(at); else t.find('thead tr').append(th);
      }
      var f = function (c) { return box.find(c).filter(function () { return $(this).attr('data-field') === s.Name; }); };
      if (s.Visibility != null) f('.col-hide').prop('checked', !!s.Visibility);
      if (s.Width) f('.col-width').val(s.Width);
      if (s.Index > 0) f('.col-order').val(s.Index);
    });
    render(t, t.data('rows') || []);
  }

  function colset(t) {
    var type = +t.attr('data-grid-type'), box = $('<details class="colset"><summary>Columns</summary></details>').insertBefore(t);
    t.find('thead th').each(function () {
      var f = esc($(this).attr('data-field'));
      box.append('<div>' + f + ' <label><input type="checkbox" class="col-hide" data-field="' + f + '"> hide</label>' +
        ' <label>width <input type="number" min="0" class="col-width" data-field="' + f + '"></label>' +
        ' <label>order <input type="number" min="1" class="col-order" data-field="' + f + '"></label></div>');
    });
    box.on('change', 'input', function () {
      var i = $(this), f = i.attr('data-field'), s = { Name: f };
      if (i.hasClass('col-hide')) call('SaveGridHideColumns', type, f, s.Visibility = i.prop('checked'));
      else if (i.hasClass('col-width')) call('SaveGridSizeColumns', type, f, s.Width = +i.val() || 0);
      else call('SaveGridOrderColumns', type, f, s.Index = +i.val() || 0);
      apply(t, [s]);
    });
  }

  // ---- connections ----
  function loadConnections() {
    return $.ajax({ url: url('Connections'), cache: false }).done(function (h) {
      $('#connections').html(h);
      // After a page reload the servers already connected get their tree back from here.
      $('#connTable tbody tr[data-connected="1"]').each(function () {
        addServer($(this).attr('data-server-id'), $(this).attr('data-computer-name') || $(this).find('.c-name').text());
      });
    });
  }

  function clearForm() {
    $('#connId, #connUsername, #connPassword').val('');
    $('#connHost').val('localhost');
    $('#connPort').val($('#connPort').prop('defaultValue'));
    $('#connForm input[type=checkbox]').prop('checked', false);
  }

  $('#connForm').on('submit', function (e) {
    e.preventDefault();
    call('AddUpdateConnection', $('#connId').val(), $('#connHost').val(), $('#connUsername').val(), $('#connPassword').val(),
      $('#connPort').val(), chk('#connLocal'), chk('#connCompression'), chk('#connAD'), chk('#connPrompt'))
      .done(function () { clearForm(); loadConnections(); });
  });
  $('#connNew').on('click', clearForm);

  $(document).on('click', '#connTable button', function () {
    var b = $(this), tr = b.closest('tr'), id = tr.attr('data-connection-id');
    msg('');
    if (b.hasClass('conn-connect')) {
      tr.find('.c-state').text('Connecting...');
      call('Connect', id, tr.find('.conn-user').val() || '', tr.find('.conn-pass').val() || '');
    } else if (b.hasClass('conn-disconnect')) {
      var sid = tr.attr('data-server-id');
      call('Disconnect', id).done(function () { removeServer(sid); loadConnections(); });
    } else if (b.hasClass('conn-remove')) {
      call('RemoveConnection', id).done(loadConnections);
    } else if (b.hasClass('conn-edit')) {
      // The password is not sent to the page, so an edit must type it again.
      $('#connId').val(id);
      $('#connHost').val(tr.attr('data-host'));
      $('#connUsername').val(tr.attr('data-username') || '');
      $('#connPassword').val('');
      $('#connPort').val(tr.attr('data-port'));
      $('#connLocal').prop('checked', tr.attr('data-local') === '1');
      $('#connCompression').prop('checked', tr.attr('data-compression') === '1');
      $('#connAD').prop('checked', tr.attr('data-ad') === '1');
      $('#connPrompt').prop('checked', tr.attr('data-prompt') === '1');
    }
  });

  // ---- servers ----
  function serverState(id) {
    call('GetServerState', id).done(function (on) { srv(id).find('.srv-state').text(on ? 'On' : 'Off'); });
  }

  function addServer(id, name) {
    if (!id || srv(id).length) return;
    var d = $('<div class="server">').attr('data-server-id', id).appendTo('#servers');
    d.load(url('TreeServersPartial') + '?' + $.param({ server: name, serverId: id }), function () {
      serverState(id);
      call('GetJobs', id).done(function (l) { d.find('.srv-jobcount').text(l ? l.length : 0); });
      if (!cur.server) selectServer(id);
    });
  }

  function removeServer(id) {
    srv(id).remove();
    if (cur.server === id) {
      cur.server = cur.job = cur.task = null;
      $('#jobsServer, #tasksJob, #tasksCount, #jobMenuName, #taskMenuName').text('');
      clear('#jobsTable');
      clear('#tasksTable');
    }
    if (win().attr('data-server-id') === id) $('#window').empty();
  }

  $(document).on('click', '#servers button', function () {
    var b = $(this), d = b.closest('.server'), id = d.attr('data-server-id');
    if (b.is('.srv-on, .srv-off')) call('ServerState', id, b.hasClass('srv-on')).done(function () { serverState(id); });
    else if (b.hasClass('srv-gettime')) call('GetCurrentServerTime', id).done(function (t) { d.find('.srv-time').text(t); });
    else if (b.hasClass('srv-jobs')) selectServer(id);
    else if (b.hasClass('srv-window')) openWindow(id, b.attr('data-window'));
  });

  // ---- jobs and tasks ----
  function selectServer(id) {
    cur.server = id;
    cur.job = cur.task = null;
    $('#jobsServer').text(srv(id).find('.srv-name').text());
    $('#tasksJob, #tasksCount, #jobMenuName, #taskMenuName').text('');
    clear('#tasksTable');
    loadJobs(1);
  }

  function loadJobs(page) {
    if (!cur.server) return;
    var s = cur.server;
    load('#jobsTable', { serverId: s }, page).then(function (rows) {
      byKey('#jobsTable', cur.job).addClass('sel');
      if (!rows.length) return;
      call('CheckTaskExist', $.map(rows, function (r) { return { serverId: s, jobId: r.Id }; })).done(function (l) {
        $.each(l || [], function (i, c) { byKey('#jobsTable', c.Id).toggleClass('no-tasks', !c.Exist); });
      });
    });
  }

  function loadTasks(page) {
    if (!cur.server || !cur.job) return;
    load('#tasksTable', { serverId: cur.server, jobId: cur.job }, page).then(function () { byKey('#tasksTable', cur.task).addClass('sel'); });
  }

  function selectJob(r) {
    cur.job = r.Id;
    cur.task = null;
    $('#jobMenuName, #tasksJob').text(r.JobName);
    $('#taskMenuName').text('');
    $('#jobsTable tr.sel').removeClass('sel');
    byKey('#jobsTable', r.Id).addClass('sel');
    loadTasks(1);
    call('GetTasks', cur.server, r.Id).done(function (l) { $('#tasksCount').text(l ? '(' + l.length + ')' : ''); });
  }

  $('#jobsTable').on('click contextmenu', 'tbody tr', function (e) {
    var r = rowOf(this);
    if (e.type === 'contextmenu') e.preventDefault();
    if (r) selectJob(r);
  });

  $('#tasksTable').on('click contextmenu', 'tbody tr', function (e) {
    var r = rowOf(this);
    if (e.type === 'contextmenu') e.preventDefault();
    if (!r) return;
    cur.task = r.TaskId;
    $('#taskMenuName').text(r.TaskName);
    $('#tasksTable tr.sel').removeClass('sel');
    $(this).addClass('sel');
  });

  $(document).on('click', '#menus button[data-act]', function () {
    var a = $(this).attr('data-act'), s = cur.server, j = cur.job, k = cur.task;
    var after = function () { loadJobs(); loadTasks(); };
    if (!s || !j) return msg('Select a job first.');
    msg('');
    if (a === 'History') return openHistory(s, j, $('#jobMenuName').text());
    if (a === 'RunJob') return call(a, s, j, k || '').done(after);
    if (/Job$/.test(a)) {
      return call(a, s, j).done(function () {
        if (a === 'RemoveJob') { cur.job = cur.task = null; clear('#tasksTable'); }
        after();
      });
    }
    if (!k) return msg('Select a task first.');
    if (a === 'Output') return showOutput({ server: s, job: j, task: k }, +$(this).attr('data-type'), false);
    call(a, s, j, k).done(function () {
      if (a === 'RemoveTask') cur.task = null;
      after();
    });
  });

  // ---- output ----
  function showOutput(src, type, full) {
    out = src;
    out.type = type;
    $('#outputTitle').text((src.guid ? 'of a past run, ' : '') + (type ? 'standard error' : 'standard output'));
    (src.guid ? call('GetHistoryOutputValue', src.server, src.task, src.guid, type)
         : call('GetOutputValue', src.server, src.job, src.task, type, !!full))
      .done(function (o) {
        $('#outputText').text(o ? o.Output : '');
        $('#outputFull').prop('disabled', !(o && o.IsEnabled));
      });
  }

  $(document).on('click', '#outputStd, #outputErr', function () { if (out) showOutput(out, +$(this).attr('data-type'), false); });
  $(document).on('click', '#outputFull', function () { if (out) showOutput(out, out.type, true); });

  $(document).on('click', 'a.cell-link', function (e) {
    e.preventDefault();
    var r = rowOf(this), type = +$(this).attr('data-type');
    if ($(this).closest('table').is('#tasksTable')) showOutput({ server: cur.server, job: cur.job, task: r.TaskId }, type, false);
    else if (hist) showOutput({ server: hist.server, task: r.TaskId, guid: r.ExecutionId || hist.guid }, type, false);
  });

  // ---- history ----
  function openHistory(s, j, name) {
    hist = { server: s, job: j, guid: null };
    $('#historyJob').text(name);
    $('#taskHistRun').text('');
    render('#taskHistTable', []);
    if (!$('#histFrom').val()) $('#histFrom').val(ymd(new Date(Date.now() - 7 * 864e5)));
    if (!$('#histTo').val()) $('#histTo').val(ymd(new Date()));
    loadHistory();
  }

  function loadHistory() {
    if (!hist) return;
    var h = hist;
    call('GetJobHistory', h.server, h.job, $('#histFrom').val(), $('#histTo').val()).done(function (l) {
      l = l || [];
      render('#jobHistTable', l);
      if (!l.length) return;
      $.ajax({
        url: url('CheckTaskHistoryExist'), type: 'POST', contentType: 'application/json', dataType: 'json',
        data: JSON.stringify({ jobsData: $.map(l, function (x, i) { return { serverId: h.server, jobId: h.job, guid: x.ExecutionId, position: i }; }) })
      }).done(function (r) {
        $.each(r || [], function (i, x) { if (l[x.positionId]) l[x.positionId].HasTasks = x.exist ? 'Yes' : 'No'; });
        render('#jobHistTable', l);
      });
    });
    if (h.guid) loadTaskHistory(h.guid);
  }

  function loadTaskHistory(guid) {
    hist.guid = guid;
    $('#taskHistRun').text(guid);
    call('GetTaskHistory', hist.server, hist.job, guid).done(function (l) { render('#taskHistTable', l || []); });
  }

  $(document).on('click', '#histLoad', loadHistory);
  $(document).on('click', '#jobHistTable tbody tr', function () { var r = rowOf(this); if (r) loadTaskHistory(r.ExecutionId); });
  $(document).on('dblclick', '#taskHistTable tbody tr', function () {
    var r = rowOf(this);
    if (r) showOutput({ server: hist.server, task: r.TaskId, guid: r.ExecutionId || hist.guid }, 0, false);
  });

  // ---- object windows ----
  function openWindow(s, type) {
    $('#window').load(url('GetWindowObject') + '?' + $.param({ serverId: s, objectType: type }), initWindow);
    // Each AddEventHandler call adds handlers for good, and all but the variables one listen
    // to every server, so each is asked for once.
    var k = type === 'btnVariables' ? type + '|' + s : type;
    if (type !== 'btnClientSettings' && !handlers[k]) {
      handlers[k] = 1;
      call('AddEventHandler', type, s);
    }
  }

  function initWindow() {
    var w = win(), s = w.attr('data-server-id'), type = w.attr('data-window');
    w.find('table.grid:not([data-manual])').each(function () {
      var t = $(this), done = load(t, { serverId: s, type: t.attr('data-type'), other: '' }, t.data('page') || 1);
      if (type === 'btnConditions') done.then(function () { markConditions(s); });
    });
    if (type === 'btnRunningJobs') running();
    if (type === 'btnClientSettings') {
      call('GetClientSettings').done(function (c) {
        settings = c;
        $('#csShowJobStart').prop('checked', !c || c.ShowJobStart);
        $('#csShowJobEnd').prop('checked', !c || c.ShowJobEnd);
      });
    }
  }

  function markConditions(s) {
    call('CheckConditionsExist', s).done(function (l) {
      $.each(l || [], function (i, c) { byKey('#condSets', c.Id).toggleClass('empty', !c.Exist); });
    });
  }

  $(document).on('click', '#condSets tbody tr', function () {
    var r = rowOf(this);
    if (r) load('#condDetail', { serverId: win().attr('data-server-id'), type: 2, other: r.Id }, 1);
  });

  // Running jobs: the grid shows the top level of a style; the list below shows the hub's
  // flat answer, whose order encodes the tree, indented by row kind.
  var kinds = { Job: 0, Task: 1, JobProcess: 2, TaskProcess: 3 };
  function running() {
    var s = win().attr('data-server-id'), st = +$('#rjStyle').val();
    load('#rjTable', { serverId: s, type: st, other: '' }, 1);
    call('GetRunningJobs', s, st).done(function (l) {
      $('#rjTree').html($.map(l || [], function (r) {
        var g = typeof r.GridType === 'string' ? kinds[r.GridType] : r.GridType, lv = g === 3 ? 2 - st : g === 1 ? 1 : 0;
        return '<li class="lv' + lv + '" data-key="' + esc(r.UniqueId) + '" data-kind="' + g + '">' + esc(r.Name) +
          (r.RunTime ? ' <small>' + esc(r.RunTime) + '</small>' : '') + '</li>';
      }).join(''));
    });
  }

  $(document).on('change', '#rjStyle', running);
  $(document).on('click', '#rjCheck', function () {
    call('CheckRunningJobExist', win().attr('data-server-id'), +$('#rjStyle').val()).done(function (l) {
      var live = {};
      $.each(l || [], function (i, c) { if (c.Exist) live[c.Id] = 1; });
      $('#rjTable tbody tr, #rjTree li').each(function () { $(this).toggleClass('gone', !live[$(this).attr('data-key')]); });
    });
  });

  $(document).on('click', '#csSave', function () {
    var c = { ShowJobStart: chk('#csShowJobStart'), ShowJobEnd: chk('#csShowJobEnd') };
    call('SaveClientSettings', c).done(function () { settings = c; $('#csState').text('Saved'); });
  });

  $(document).on('click', '.win-close', function () { $('#window').empty(); });

  // ---- popup task ----
  function nextPopup() {
    if (popupBusy || !popups.length) return;
    popupBusy = true;
    var q = popups.shift(), m = q.m || {};
    $('#popup').load(url('PopupTask'), function () {
      $('#popupTitle').text(m.Caption || '');
      $('#popupText').text(m.Text || '');
      $('#popupInputs').html($.map(m.InputValues || [], function (v) {
        return '<label>' + esc(v.Caption) + ' <input class="popup-input" data-id="' + esc(v.Id) + '" data-caption="' +
          esc(v.Caption) + '" value="' + esc(v.Value) + '"></label>';
      }).join(''));
      $('#popupDialog').data('req', q);
      if (m.Timeout > 0) popupTimer = setTimeout(function () { answer('Timeout'); }, m.Timeout * 1000);
    });
  }

  function answer(result) {
    var d = $('#popupDialog'), q = d.data('req');
    clearTimeout(popupTimer);
    if (!q) return;
    var values = d.find('.popup-input').map(function () {
      return { Id: $(this).attr('data-id'), Caption: $(this).attr('data-caption'), Value: $(this).val() };
    }).get();
    call('SendPopupTaskResponse', q.sid, result, q.m, values);
    $('#popup').empty();
    popupBusy = false;
    nextPopup();
  }

  $(document).on('click', '#popupDialog button', function () { answer($(this).attr('data-result')); });

  // ---- pushes ----
  function onServer(id, f) { return function (serverId) { if (serverId === id()) f.apply(this, arguments); }; }
  var curServer = function () { return cur.server; };

  hub.on('serverConnected', function (s) { if (s) addServer(s.UserServerId, s.ComputerName || s.Host); });
  hub.on('serverDisconnected', function (id) { removeServer(id); loadConnections(); });
  hub.on('serverStateChange', function (id, on) {
    srv(id).find('.srv-state').text(on ? 'On' : 'Off');
    if (id === cur.server) loadJobs();
  });
  hub.on('connectionStateChanged', function () { loadConnections(); });
  hub.on('connectionError', function (id, isLoginError, text) {
    msg(text || 'Connection error');
    var tr = $('#connTable tbody tr').filter(function () { return $(this).attr('data-connection-id') === id || $(this).attr('data-server-id') === id; });
    tr.find('.c-state').text(isLoginError ? 'Login failed' : 'Error');
    if (isLoginError) tr.find('.conn-pass').focus();
  });
  $.each(['jobsUpdated', 'jobAdded', 'jobUpdated'], function (i, n) { hub.on(n, onServer(curServer, function () { loadJobs(); })); });
  hub.on('jobRemoved', onServer(curServer, function (id, job) {
    if (job && job.Id === cur.job) { cur.job = cur.task = null; clear('#tasksTable'); }
    loadJobs();
  }));
  $.each(['taskAdded', 'taskUpdated', 'taskRemoved'], function (i, n) {
    hub.on(n, onServer(curServer, function (id, jobId) { if (jobId === cur.job) loadTasks(); }));
  });
  $.each(['jobStarted', 'jobEnded'], function (i, n) {
    hub.on(n, function (id, h) {
      if (id === cur.server) loadJobs();
      if (hist && id === hist.server && h && h.Id === hist.job) loadHistory();
    });
  });
  $.each(['taskStarted', 'taskEnded'], function (i, n) {
    hub.on(n, function (id, t) {
      if (!t) return;
      if (id === cur.server && t.JobId === cur.job) loadTasks();
      if (hist && id === hist.server && t.JobId === hist.job) {
        if (t.ExecutionId === hist.guid) loadTaskHistory(hist.guid); else loadHistory();
      }
    });
  });
  $.each(['serverObjectAdded', 'serverObjectRemoved', 'serverObjectUpdated'], function (i, n) {
    hub.on(n, function (id, o, type) {
      var w = win();
      if (w.attr('data-window') === type && w.attr('data-server-id') === id) initWindow();
    });
  });
  hub.on('jobNotification', function (name, time, isRunning) {
    if (settings && !(isRunning ? settings.ShowJobStart : settings.ShowJobEnd)) return;
    $('<li class="notice">').text(name + (isRunning ? ' started ' : ' ended ') + (time || '')).appendTo('#notices');
    $('#notices li').slice(0, -5).remove();
  });
  hub.on('popupRequest', function (sid, m) { popups.push({ sid: sid, m: m }); nextPopup(); });

  // ---- start ----
  function start() {
    conn.start({ transport: 'longPolling' }).then(function () {
      // Start takes the browser's UTC offset in whole hours (server minus this is the shift).
      return hub.invoke('Start', session, Math.round(-new Date().getTimezoneOffset() / 60));
    }).then(function (ok) {
      if (!ok) {
        $('#hubState').text('Not joined').attr('data-state', 'refused');
        return msg('This page could not join its session; reload the page.');
      }
      started = true;
      $('#hubState').text('Connected').attr('data-state', 'ready');
      loadConnections();
      $('#jobsTable, #tasksTable').each(function () {
        var t = $(this);
        call('GetColumnSetting', +t.attr('data-grid-type')).done(function (l) { if (l) apply(t, l); });
      });
      call('GetClientSettings').done(function (c) { settings = c; });
    }, function (e) {
      $('#hubState').text('Not connected').attr('data-state', 'failed');
      msg('Hub: ' + (e && e.message || e));
    });
  }

  conn.disconnected(function () {
    $('#hubState').text('Disconnected').attr('data-state', 'disconnected');
  });

  $('#jobsTable, #tasksTable').each(function () { colset($(this)); });
  $('#menus').load(url('ContextMenuLoader'));
  $('#output').load(url('GetOutput'));
  $('#history').load(url('JobLogHistory'));
  start();
  // The ASP.NET session lasts one minute (SessionLogic); a hub call keeps it alive.
  setInterval(function () { if (started && conn.state === $.signalR.connectionState.connected) hub.invoke('KeepAlive'); }, 30000);
})(jQuery);
