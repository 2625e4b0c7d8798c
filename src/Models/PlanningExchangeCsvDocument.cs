/*
 * Holds the tabular form of a planning exchange as an immutable record: a manifest, a calendar
 * hash string, a start and end horizon, and task, dependency and scope lists. Each list starts
 * empty, and its init setter keeps its own read-only copy of the value it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribenia.Models
{
    public sealed record PlanningExchangeCsvDocument
    {
        private IReadOnlyList<PlanningExchangeTask> _tasks
            = Array.Empty<PlanningExchangeTask>();
        private IReadOnlyList<PlanningExchangeDependency> _dependencies
            = Array.Empty<PlanningExchangeDependency>();
        private IReadOnlyList<PlanningExchangeScopeEntry> _scope
            = Array.Empty<PlanningExchangeScopeEntry>();

        public PlanningExchangeManifest Manifest { get; init; } = new();
        public string CalendarHash { get; init; } = "";
        public DateTime HorizonStart { get; init; }
        public DateTime HorizonEnd { get; init; }
        public IReadOnlyList<PlanningExchangeTask> Tasks
        {
            get => _tasks;
            // ToArray copies the source and AsReadOnly wraps that copy, so later edits to the
            // caller's collection do not reach this record; a null value throws
            // ArgumentNullException.
            init => _tasks = Array.AsReadOnly(value.ToArray());
        }
        public IReadOnlyList<PlanningExchangeDependency> Dependencies
        {
            get => _dependencies;
            init => _dependencies = Array.AsReadOnly(value.ToArray());
        }
        public IReadOnlyList<PlanningExchangeScopeEntry> Scope
        {
            get => _scope;
            init => _scope = Array.AsReadOnly(value.ToArray());
        }
    }
}
