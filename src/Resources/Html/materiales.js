window.QExtras = window.QExtras || {};
window.QExtras.materiales = function (D, h) {
  var s = '<h2>' + h.T('matTitulo') + '</h2><table>';
  D.materiales.forEach(function (m) {
    var foto = D.fotos[m.clave];
    s += '<tr><td>' + (foto ? '<img src="' + h.esc(foto) + '" height="40">' : '') + '</td><td>' + h.esc(m.nombre) +
      '</td><td>' + h.unidad(m.unidad) + '</td><td class="n">' + h.cant(m.cantidad) + '</td><td class="n">' + h.money(m.total) + '</td></tr>';
  });
  return s + '</table>';
};
