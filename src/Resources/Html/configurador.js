window.QExtras = window.QExtras || {};
window.QExtras.configurador = function (D, h) {
  var c = D.configurador, s = '<h2>' + h.T('cfgResumenTitulo') + '</h2><table>';
  Object.keys(c.nombres).forEach(function (k) {
    s += '<tr><td>' + h.esc(c.nombres[k]) + '</td><td class="n">' + h.money(c.precios[k] || 0) +
      '</td><td class="n">' + h.money(c.deltaTotalPorOpcion[k] || 0) + '</td><td>' + h.esc(c.deltaResumenPorOpcion[k] || '') + '</td></tr>';
  });
  return s + '</table>';
};
