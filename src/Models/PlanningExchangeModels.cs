/*
 * Defines the immutable records of a planning exchange: a manifest of identifiers, versions,
 * counts and named capabilities, and a document that joins that manifest with tasks, dependencies,
 * a calendar, calendar exceptions and scope entries. Every list property starts empty, and its
 * init setter stores a private read-only copy of the value it is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bribenia.Models
{
    public sealed record PlanningExchangeManifest
    {
        private IReadOnlyList<PlanningExchangeCapability> _capabilities
            = Array.Empty<PlanningExchangeCapability>();

        public int SchemaVersion { get; init; }
        public string ProjectId { get; init; } = "";
        public string ExportId { get; init; } = "";
        public string SourceRevision { get; init; } = "";
        public int EngineContractVersion { get; init; }
        public DateTimeOffset ExportedAtUtc { get; init; }
        public string ProducerVersion { get; init; } = "";
        public int TaskCount { get; init; }
        public int DependencyCount { get; init; }
        /// <summary>
        /// The three counts are plain values set by whoever builds the manifest; these records
        /// neither derive them from the lists nor check them against the lists.
        /// </summary>
        public int ExceptionCount { get; init; }
        public IReadOnlyList<PlanningExchangeCapability> Capabilities
        {
            get => _capabilities;
            // A manifest built from a mutable list keeps the entries that list had at init time;
            // passing null throws ArgumentNullException from ToArray.
            init => _capabilities = Array.AsReadOnly(value.ToArray());
        }
        public string CurrencyCode { get; init; } = "";
    }

    /// <summary>
    /// As a positional record, equality compares Name and Required by value, so two entries with
    /// the same name but different Required flags are unequal.
    /// </summary>
    public sealed record PlanningExchangeCapability(string Name, bool Required);

    /// <summary>
    /// Generated record equality compares each list field by reference, so two documents built from
    /// equal contents but separate inputs are unequal, while a copy made with a with-expression
    /// shares the same read-only lists.
    /// </summary>
    public sealed record PlanningExchangeDocument
    {
        private IReadOnlyList<PlanningExchangeTask> _tasks
            = Array.Empty<PlanningExchangeTask>();
        private IReadOnlyList<PlanningExchangeDependency> _dependencies
            = Array.Empty<PlanningExchangeDependency>();
        private IReadOnlyList<PlanningExchangeCalendarException> _exceptions
            = Array.Empty<PlanningExchangeCalendarException>();
        private IReadOnlyList<PlanningExchangeScopeEntry> _scope
            = Array.Empty<PlanningExchangeScopeEntry>();

        public PlanningExchangeManifest Manifest { get; init; } = new();
        public IReadOnlyList<PlanningExchangeTask> Tasks
        {
            get => _tasks;
            init => _tasks = Array.AsReadOnly(value.ToArray());
        }
        public IReadOnlyList<PlanningExchangeDependency> Dependencies
        {
            get => _dependencies;
            init => _dependencies = Array.AsReadOnly(value.ToArray());
        }
        public PlanningExchangeCalendar Calendar { get; init; } = new();
        public IReadOnlyList<PlanningExchangeCalendarException> CalendarExceptions
        {
            get => _exceptions;
            init => _exceptions = Array.AsReadOnly(value.ToArray());
        }
        public IReadOnlyList<PlanningExchangeScopeEntry> Scope
        {
            get => _scope;
            init => _scope = Array.AsReadOnly(value.ToArray());
        }
    }
}
