/*
 * Attaches receipt observers for a scale to legacy or MKII workstations, each returning a
 * disposable handle. It also handles a legacy invoice payload.
 */
using System;
using AlreLix.Models;

namespace AlreLix.Services.Interfaces
{
    public interface IScaleReceiptPersistenceService
    {
        IDisposable AttachLegacyObserver(ScaleEntity scale, Radin6700.LegacyRadinHelperClasses.Workstation workstation);
        IDisposable AttachMk2Observer(ScaleEntity scale, MKII.Net.Workstation workstation);
        void HandleLegacyInvoice(ScaleEntity scale, object payload);
    }
}
