/*
 * Queues identity-read jobs from any thread and runs them as a batch when Revit invokes the
 * external event. One shared ScheduleIdentityReader serves every job, and a pending invalidation
 * flag is applied to its cache before the next batch. The job list and the flag are guarded by one
 * lock. ReadingTemporaryIdentity is true only while a batch runs.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Bribenia.Services;

namespace Bribenia.Helpers;

public sealed class StableCellEventHandler : IExternalEventHandler
{
    public static bool ReadingTemporaryIdentity { get; private set; }

    private readonly List<Action<IScheduleIdentityReader>> _jobs = [];
    private readonly object _gate = new();
    private readonly IScheduleIdentityReader _reader = new ScheduleIdentityReader();
    private bool _invalidate;

    /// <summary>
    /// Queues an identity read on Revit's external-event API thread.
    /// Returns `false` when Revit denies or times out the request.
    /// </summary>
    public bool TryEnqueue(ExternalEvent externalEvent, Action<IScheduleIdentityReader> job)
    {
        // The job is added before Raise, so an Execute triggered by this request finds it.
        lock (_gate)
            _jobs.Add(job);
        try
        {
            var request = externalEvent.Raise();
            if (request != ExternalEventRequest.Denied &&
                request != ExternalEventRequest.TimedOut)
                return true;
        }
        catch (Exception ex)
        { Logger.LogError("[StableCell] No se pudo iniciar la lectura", ex); }
        // After a denial, a timeout or an exception, the job is withdrawn so it cannot run later.
        // Remove drops the first equal delegate.
        lock (_gate)
            _jobs.Remove(job);
        return false;
    }

    public void Invalidate()
    { lock (_gate) _invalidate = true; }

    public void Execute(UIApplication app)
    {
        Action<IScheduleIdentityReader>[] jobs;
        // The batch is copied and cleared under the lock and run outside it, so jobs enqueued
        // meanwhile wait for the next event. A pending invalidation clears the reader cache before
        // this batch runs.
        lock (_gate)
        {
            jobs = [.. _jobs];
            _jobs.Clear();
            if (_invalidate)
            {
                _reader.InvalidateCache();
                _invalidate = false;
            }
        }
        ReadingTemporaryIdentity = true;
        try
        {
            foreach (var job in jobs)
            {
                // A failing job is logged and the remaining jobs still run.
                try { job(_reader); }
                catch (Exception ex) { Logger.LogError("[StableCell] Lectura", ex); }
            }
        }
        finally { ReadingTemporaryIdentity = false; }
    }

    public string GetName()
        => "Bribenia: identidad de celdas vinculadas";
}
