/*
 * Validates and applies an edit to one account's code and name, then moves the budget resources
 * that held the old code over to the new one. The account is identified by object reference rather
 * than by code. Every check runs before any write, so a rejected edit leaves the accounts and
 * resources untouched. The optional beforeChange callback runs only when writes will follow.
 * Callers read Error or Accepted from the returned AccountEditResult, plus whether anything
 * changed and how many resources were reassigned.
 */
using System.Collections.Generic;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services
{
    public sealed record AccountEditResult(
        AccountEditError Error,
        bool Changed = false,
        int ReassignedResources = 0)
    {
        public bool Accepted => Error == AccountEditError.None;
    }

    public static class AccountEditing
    {
        /// <summary>
        /// Edit the target instance instead of its current code: the project may contain
        /// equivalent spellings, and the user's intent is to rename the account they clicked.
        /// Resources carry a code snapshot, so duplicate codes bypass this method until a
        /// stable account reference exists on the resource.
        /// </summary>
        public static AccountEditResult Apply(
            System.Collections.Generic.IEnumerable<AccountingAccount> accounts,
            System.Collections.Generic.IEnumerable<BudgetChapter> chapters,
            AccountingAccount account,
            string code,
            string name,
            System.Action? beforeChange = null)
        {
            // The account sequence is materialized once because it is scanned several times below.
            var all = accounts.ToList();
            if (!all.Any(a => ReferenceEquals(a, account)))
                return new AccountEditResult(AccountEditError.MissingAccount);

            code = (code ?? "").Trim();
            name = (name ?? "").Trim();
            if (code.Length == 0) return new AccountEditResult(AccountEditError.MissingCode);
            if (name.Length == 0) return new AccountEditResult(AccountEditError.MissingName);
            // Codes are compared with PlanDeCuentas.EsLaMismaCuenta, so a spelling equivalent to
            // another account's code is rejected, while the edited account itself is excluded.
            if (all.Any(a => !ReferenceEquals(a, account)
                          && PlanDeCuentas.EsLaMismaCuenta(a.Code, code)))
                return new AccountEditResult(AccountEditError.DuplicateCode);

            var oldCode = account.Code ?? "";
            var codeChanged = !PlanDeCuentas.EsLaMismaCuenta(oldCode, code);
            // The rename stops here when the old code does not match exactly one account:
            // resources carry only the code, so they could not be tied to this account.
            if (codeChanged && !string.IsNullOrWhiteSpace(oldCode)
                && all.Count(a => PlanDeCuentas.EsLaMismaCuenta(a.Code, oldCode)) != 1)
                return new AccountEditResult(AccountEditError.AmbiguousPreviousCode);

            // Only an ordinal-identical code and name return Changed false; an equivalent
            // respelling is still written, but without reassigning resources.
            if (string.Equals(oldCode, code, System.StringComparison.Ordinal)
                && string.Equals(account.Name ?? "", name, System.StringComparison.Ordinal))
                return new AccountEditResult(AccountEditError.None);

            // Usages are collected before any write, and Distinct keeps a resource reached through
            // several items from being counted twice in ReassignedResources.
            var oldUsages = codeChanged && !string.IsNullOrWhiteSpace(oldCode)
                ? chapters
                    .SelectMany(c => c.GetAllItems())
                    .SelectMany(i => i.Resources)
                    .Where(r => PlanDeCuentas.EsLaMismaCuenta(r.AccountCode, oldCode))
                    .Distinct()
                    .ToArray()
                : System.Array.Empty<BudgetResource>();

            beforeChange?.Invoke();
            account.Code = code;
            account.Name = name;
            foreach (var resource in oldUsages)
                resource.AccountCode = code;
            return new AccountEditResult(AccountEditError.None, true, oldUsages.Length);
        }
    }
}
