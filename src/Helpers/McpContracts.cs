/*
 * Holds the shared MCP records and checks: a resolved budget window context that derives its
 * proposal owner from the composite window id, validated server options, per-request header
 * authentication, a summary read error that keeps the failing field's name, and the summary's
 * currency and surface context. McpRequestAuth.Check returns null when a request passes, or the
 * 401 error to send otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bribenia.Services;
using Bribenia.ViewModels;
using Bribenia.Views;

namespace Bribenia.Helpers
{
    /// <summary>
    /// Owner is recomputed on each read by parsing WindowId. The session part must be a
    /// 32-hex-digit "N" GUID for Guid.ParseExact, and an unparseable WindowId throws instead of
    /// giving a default owner.
    /// </summary>
    internal sealed record McpResolvedContext(BudgetWindow Window, BudgetViewModel Vm, string WindowId)
    {
        // El dueño de la proposición sale del propio `windowId` compuesto.
        internal McpProposalOwner Owner =>
            McpWindowContexts<BudgetWindow, BudgetViewModel>.TryParse(WindowId, out var sesion, out var guid)
                ? new McpProposalOwner(Guid.ParseExact(sesion, "N"), guid)
                : throw new InvalidOperationException("Un contexto resuelto siempre lleva un windowId q2 válido.");
    }

    internal sealed record McpServerOptions
    {
        public McpServerOptions(string sessionsDirectory, IReadOnlyList<int> ports)
        {
            if (string.IsNullOrWhiteSpace(sessionsDirectory) || !Path.IsPathFullyQualified(sessionsDirectory))
                throw new ArgumentException(
                    "El directorio de sesiones MCP tiene que ser una ruta absoluta.", nameof(sessionsDirectory));
            // Rejects a null or empty list and any port outside 1–65535, so the stored list is
            // never empty.
            if (ports == null || ports.Count == 0 || ports.Any(p => p < 1 || p > 65535))
                throw new ArgumentException(
                    "Los puertos MCP tienen que ser una lista no vacía de puertos válidos.", nameof(ports));
            SessionsDirectory = sessionsDirectory;
            // The list is copied, so later changes to the caller's list do not alter these
            // options.
            Ports = ports.ToArray();
        }

        public string SessionsDirectory { get; }

        public IReadOnlyList<int> Ports { get; }

        /// <summary>
        /// Enumerable.Range(5000, 11) yields ports 5000 through 5010 inclusive.
        /// </summary>
        internal static McpServerOptions Default() => new(
            McpSessionRegistry.DefaultDirectory(),
            Enumerable.Range(5000, 11).ToArray());
    }

    internal static class McpRequestAuth
    {
        internal const string TokenHeader = "X-Bribenia-Token";
        internal const string SessionHeader = "X-Bribenia-Session-Id";

        internal static McpHttpException? Check(
            string? token,
            string? sessionId,
            string expectedToken,
            string expectedSessionN)
        {
            // An empty expected token rejects every request, so an unset token can never be
            // matched by an empty header.
            if (string.IsNullOrEmpty(expectedToken)
                || string.IsNullOrEmpty(token)
                || !IgualesEnTiempoConstante(token, expectedToken))
                return new McpHttpException(401, "unauthorized",
                    $"Falta o no coincide {TokenHeader}.");
            // The session id must be a GUID in "N" form and equal the expected one ordinally. Both
            // checks give the same 401 code and differ only in the header they name.
            if (!McpSessionRegistry.IsGuidN(sessionId)
                || !string.Equals(sessionId, expectedSessionN, StringComparison.Ordinal))
                return new McpHttpException(401, "unauthorized",
                    $"Falta o no coincide {SessionHeader}.");
            return null;
        }

        /// <summary>
        /// FixedTimeEquals returns false when the UTF-8 lengths differ. For equal lengths, its time
        /// does not depend on where the bytes first differ.
        /// </summary>
        private static bool IgualesEnTiempoConstante(string a, string b) =>
            CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(a),
                Encoding.UTF8.GetBytes(b));
    }

    /// <summary>
    /// Error al leer un campo del resumen del presupuesto.
    /// Lleva el nombre del campo.
    /// </summary>
    public sealed class McpBudgetSummaryReadException : InvalidOperationException
    {
        public McpBudgetSummaryReadException(string field)
            : base($"No se pudo leer el campo '{field}' del resumen del presupuesto.") => Field = field;

        public string Field { get; }
    }

    /// <summary>
    /// Contexto del resumen del presupuesto: moneda alternativa y superficie del proyecto.
    /// </summary>
    public sealed record McpBudgetSummaryContext(
        string? AlternativeCurrencyCode = null,
        double AlternativeCurrencyFactor = 0,
        bool ShowInAlternativeCurrency = false,
        double ProjectSquareMeters = 0);
}
