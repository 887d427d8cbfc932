// Shared by the pages' drawGraph(): calls to WebService.asmx (answers come as {"d": ...}), tables, and charts
// from lightweight-charts (zoom with the mouse wheel or a pinch, drag to scroll). cf.game and cf.user are set by the page.
var cf = window.cf || {};
cf.call = function (method, data) {
    return $.ajax({ type: 'POST', contentType: 'application/json; charset=utf-8', url: 'WebService.asmx/' + method,
        data: JSON.stringify(data), dataType: 'json' }).then(function (r) { return r.d; });
};
// value of a server control by its ID (radio lists: the checked one; list boxes: an array)
cf.val = function (id) {
    var f = $('[name$="$' + id + '"]');
    return (f.is(':radio') ? f.filter(':checked') : f).val();
};
// "1/30/2015 12:00:00 AM", "01/30/2015 00:00:00" or "2015-01-30..." -> "2015-01-30"
cf.day = function (s) {
    var m = /^(\d{4})-(\d\d)-(\d\d)/.exec(s || '');
    if (m) return m[0];
    m = /(\d+)\/(\d+)\/(\d{4})/.exec(s || '');
    return m ? m[3] + '-' + ('0' + m[1]).slice(-2) + '-' + ('0' + m[2]).slice(-2) : '';
};
cf.money = function (v) { return Number(v).toFixed(2); };
// fills the element #id with a table: cols = [[heading, function (row) { return text; }], ...]
cf.table = function (id, rows, cols, empty) {
    var t = $('<table class="grid" border="1" cellpadding="4" style="border-collapse: collapse">').append($('<tr>').append(cols.map(function (c) { return $('<th>').text(c[0]); })));
    (rows || []).forEach(function (r) {
        t.append($('<tr>').append(cols.map(function (c) { return $('<td>').text(c[1](r)); })));
    });
    $('#' + id).empty().append(rows && rows.length ? t : $('<p>').text(empty || 'Nothing to show.'));
};
cf.chart = function (id) {
    var el = document.getElementById(id);
    el.innerHTML = '';
    return LightweightCharts.createChart(el, { width: el.clientWidth || 800, height: 360,
        timeScale: { timeVisible: false }, localization: { dateFormat: 'yyyy-MM-dd' } });
};
// rows of Stock {Date, Open, High, Low, Close}: candles, or a line of the field `value` (Close by default)
cf.draw = function (chart, type, rows, value, color, title) {
    var line = type !== 'Candlestick';
    var s = chart.addSeries(line ? LightweightCharts.LineSeries : LightweightCharts.CandlestickSeries,
        line ? { color: color || '#1d4f73', title: title || '' } : {});
    s.setData((rows || []).map(function (r) {
        var t = cf.day(r.Date);
        return line ? { time: t, value: r[value || 'Close'] } : { time: t, open: r.Open, high: r.High, low: r.Low, close: r.Close };
    }));
    chart.timeScale().fitContent();
    return s;
};
// the game's current date into #gameDate, and its first and current dates as bounds (and defaults) of the date inputs
cf.gameDates = function () {
    cf.call('CheckStock', { gameID: cf.game }).then(function (d) { $('#gameDate').text(d); });
    return cf.call('GetGameDateRange', { gameID: cf.game }).then(function (g) {
        var a = cf.day(g.StartDate), b = cf.day(g.EndDate);
        $('#txtStartDate, #txtEndDate').attr({ min: a, max: b });
        if (!$('#txtStartDate').val()) $('#txtStartDate').val(a);
        if (!$('#txtEndDate').val()) $('#txtEndDate').val(b);
    });
};
