/*
 * Decides whether the status bar is shown.
 */
namespace Bribenia.Services
{
    public static class BarraDeEstado
    {
        /// <summary>
        /// Visible only while the window is active and not closing.
        /// </summary>
        public static bool SeVe(bool ventanaActiva, bool ventanaCerrandose)
        {
            return ventanaActiva && !ventanaCerrandose;
        }
    }
}
