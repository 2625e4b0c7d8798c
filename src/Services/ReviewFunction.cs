/*
 * Declares two immutable data holders whose properties can be set only in an object initializer:
 * one for a path, a name, and the keys and titles of an open model and an owner; one for the
 * result of an online validation.
 */
namespace Bribenia.Services
{
    public sealed class PresupuestoQueEnlaza
    {
        public string Ruta { get; init; } = "";
        public string Nombre { get; init; } = "";
        public string ModelKeyAbierto { get; init; } = "";
        public string TituloModeloAbierto { get; init; } = "";
        public string DuenioModelKey { get; init; } = "";
        public string DuenioTitulo { get; init; } = "";

        /// <summary>
        /// Nothing here derives this flag from the two model keys, so whoever builds the object
        /// must set it.
        /// </summary>
        public bool AbiertoEsElDuenio { get; init; }
    }

    public sealed class OnlineValidationResult
    {
        public bool Valid { get; init; }
        public string Message { get; init; } = "";
        public string Expiry { get; init; } = "";
        public bool Premium { get; init; }
        public string PremiumExpiry { get; init; } = "";

        public string Suscripcion { get; init; } = "";
        public string SubscriptionState { get; init; } = "";
        public string PremiumSubscriptionState { get; init; } = "";
        public string GraceUntil { get; init; } = "";
        public bool Revoked { get; init; }

        /// <summary>
        /// Sets only Valid and Message, so every other string stays empty and Premium and Revoked
        /// stay false.
        /// </summary>
        public static OnlineValidationResult Invalid(string msg)
            => new OnlineValidationResult { Valid = false, Message = msg };
    }
}
