using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Bribenia.Helpers
{
    /// <summary>
    /// Escritura compartida de ficheros que varios procesos pueden editar a la vez.
    ///
    /// Hay dos herramientas:
    ///   - <see cref="Candado"/>: un <c>Mutex</c> con nombre sacado de la ruta. Solo lo respetan
    ///     los procesos que lo toman; un editor de texto no lo respeta.
    ///   - <see cref="SelloDelDisco"/>: el SHA-256 de lo que hay ahora mismo en disco. Solo lee.
    /// </summary>
    internal static class ArchivoCompartido
    {
        /// <summary>
        /// Cuánto se espera a un candado antes de no escribir.
        /// </summary>
        internal static readonly TimeSpan EsperaMaxima = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Plazo fijado por <see cref="EsperaParaPruebas"/>; sin fijar vale <see cref="EsperaMaxima"/>.
        /// </summary>
        private static readonly AsyncLocal<TimeSpan?> _esperaDeLaPrueba = new();

        private static readonly UTF8Encoding Utf8SinBom = new(encoderShouldEmitUTF8Identifier: false);

        /// <summary>
        /// El nombre del candado de un fichero: SHA-256 de la ruta completa, en mayúsculas y en UTF-8.
        /// Dos rutas que llevan al mismo fichero comparten candado.
        /// </summary>
        internal static string NombreDelCandado(string archivo)
            => "Bribenia.ArchivoCompartido."
               + Convert.ToHexString(SHA256.HashData(
                     Encoding.UTF8.GetBytes(Path.GetFullPath(archivo).ToUpperInvariant())));

        /// <summary>
        /// Fija el plazo que el candado usa en lugar de <see cref="EsperaMaxima"/>,
        /// SOLO en el hilo que lo fija — el valor viaja con la ejecución
        /// asíncrona y el <c>using</c> lo restaura al terminar.
        /// </summary>
        internal static IDisposable EsperaParaPruebas(TimeSpan espera)
        {
            // The earlier value is captured so nested calls unwind in order: 5 s, then 1 s, then 2
            // s, each dispose restoring the one before.
            var antes = _esperaDeLaPrueba.Value;
            _esperaDeLaPrueba.Value = espera;
            return new Restaurar(() => _esperaDeLaPrueba.Value = antes);
        }

        /// <summary>
        /// <b>Toma el candado de una <i>ruta</i></b> (su nombre se saca por
        /// <see cref="NombreDelCandado"/>), espera hasta <see cref="EsperaMaxima"/> y devuelve el
        /// <see cref="Arrendamiento"/>. Si no se consigue, deja un aviso en el registro y
        /// <see cref="Arrendamiento.Tomado"/> es <c>false</c>: no se escribe.
        /// </summary>
        /// <param name="archivo">el archivo que se guarda; no hace falta existir.</param>
        internal static Arrendamiento Candado(string archivo)
        {
            Mutex? mutex = null;
            // El plazo fijado por EsperaParaPruebas(); sin fijarlo vale EsperaMaxima.
            var espera = _esperaDeLaPrueba.Value ?? EsperaMaxima;
            try
            {
                // The mutex is created unowned, so ownership comes only from WaitOne; if the name
                // is refused, the catch below still leaves mutex null or disposes it.
                mutex = new Mutex(false, NombreDelCandado(archivo));
                bool ok;
                try
                {
                    // WaitOne returns false after the wait runs out; an abandoned mutex is
                    // reported by the exception below, and by then this thread already owns it.
                    ok = mutex.WaitOne(espera);
                }
                catch (AbandonedMutexException)
                {
                    // El candado estaba abandonado (su dueño terminó sin soltarlo): se toma y se sigue.
                    Logger.LogWarning($"[ArchivoCompartido] El candado de {Path.GetFileName(archivo)} estaba abandonado (otro proceso terminó con él tomado): se adquiere y se sigue.");
                    // Ownership passed to this thread along with the exception, so the lease must
                    // release it like any other lock taken normally.
                    ok = true;
                }

                // The lease now owns the mutex; falling through to the Dispose below would close a
                // handle this thread still holds.
                if (ok) return new Arrendamiento(mutex);
                Logger.LogWarning($"[ArchivoCompartido] Otro proceso retiene el candado de {Path.GetFileName(archivo)} hace más de {espera.TotalSeconds:0.#} s: NO se escribe.");
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException or ArgumentException)
            {
                Logger.LogWarning($"[ArchivoCompartido] No se pudo tomar el candado de {Path.GetFileName(archivo)} ({ex.Message}): NO se escribe.");
            }

            // Reached only when the lock was not taken; releasing here would throw, so the handle
            // is only closed.
            mutex?.Dispose();
            return Arrendamiento.NoTomado;
        }

        /// <summary>
        /// Sello de un contenido: SHA-256 de sus bytes, en hexadecimal.
        /// </summary>
        internal static string Sello(byte[] bytes)
            => Convert.ToHexString(SHA256.HashData(bytes));

        /// <summary>
        /// Sello en <i>texto</i> con el archivo escrito en <c>UTF8 sin BOM</c>.
        /// </summary>
        internal static string SelloDelTexto(string texto)
            => Sello(Utf8SinBom.GetBytes(texto));

        /// <summary>
        /// Decodifica los bytes leídos como texto (UTF-8, respetando el BOM si lo hay).
        /// </summary>
        internal static string Texto(byte[] bytes)
        {
            // A BOM, if present, overrides the UTF-8 default, so UTF-16 files decode as well.
            using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Lo que hay <b>ahora mismo</b> en disco: solo se lee; <b>no pone candado</b>.
        /// </summary>
        internal static (bool Legible, string? Sello) SelloDelDisco(string archivo)
        {
            try
            {
                // Hashes the raw bytes, BOM included, so it matches Sello of the same bytes but
                // not SelloDelTexto of their decoded text when a BOM is present.
                return (true, Sello(File.ReadAllBytes(archivo)));
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // El documento todavía no existe.
                return (true, null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Unreadable is kept apart from missing: a locked or denied file gives Legible
                // false, while a missing one counts as empty content.
                return (false, null);
            }
        }

        /// <summary>
        /// El aviso de que el guardado no se ha hecho.
        /// </summary>
        internal static string AvisoNoSeGuardo(string archivo)
        {
            string texto = L10n.Get("L_AiSet_ErrGuardar");
            // L10n.Get hands back the key itself when there is no translation, so a fixed text
            // takes its place.
            if (texto == "L_AiSet_ErrGuardar")
                texto = "No se pudo guardar: ";
            return texto + archivo;
        }

        /// <summary>
        /// Devuelto por <see cref="Candado"/>: suelta el candado al terminar el <c>using</c>.
        /// Siempre se devuelve uno <b>no nulo</b>; cuando no se tomó, <see cref="Tomado"/> es
        /// <c>false</c> y hay que avisar, no guardar.
        /// </summary>
        internal sealed class Arrendamiento : IDisposable
        {
            private Mutex? _mutex;

            internal Arrendamiento(Mutex? mutex)
            {
                _mutex = mutex;
                Tomado = mutex != null;
            }

            /// <summary>Si el candado se tomó.</summary>
            internal bool Tomado { get; }

            public void Dispose()
            {
                // The exchange makes a second Dispose a no-op, so ReleaseMutex never runs twice
                // for one acquisition.
                var m = Interlocked.Exchange(ref _mutex, null);
                if (m == null) return;
                // ReleaseMutex must run on the thread that took the lock; Dispose closes the
                // handle even if the release throws.
                try { m.ReleaseMutex(); } finally { m.Dispose(); }
            }

            /// <summary>Un arrendamiento sin candado.</summary>
            internal static readonly Arrendamiento NoTomado = new(null);
        }

        /// <summary>
        /// Ejecuta una acción una sola vez al liberarse.
        /// </summary>
        private sealed class Restaurar : IDisposable
        {
            private Action? _accion;

            internal Restaurar(Action accion) => _accion = accion;

            public void Dispose() => Interlocked.Exchange(ref _accion, null)?.Invoke();
        }
    }
}
