using System.Collections.Generic;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services
{
    /// <summary>
    /// Resolves a resource snapshot to the project's account description, independent of UI.
    /// Ambiguous duplicate codes are shown explicitly too; hiding one would make an account
    /// edit appear to have changed unrelated resources.
    /// </summary>
    public static class AccountNameResolver
    {
        /// <summary>
        /// A null or blank code, or no account list, gives empty text.
        /// </summary>
        public static string Resolve(string? code, IEnumerable<AccountingAccount>? accounts)
        {
            if (string.IsNullOrWhiteSpace(code) || accounts == null) return "";
            // Equal codes with different names are joined, e.g. "Obra / Taller"; blank names are
            // skipped and repeated ones appear once.
            return string.Join(" / ", accounts
                .Where(a => a != null && PlanDeCuentas.EsLaMismaCuenta(a.Code, code))
                .Select(a => a.Name ?? "")
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(System.StringComparer.Ordinal));
        }
    }
}
