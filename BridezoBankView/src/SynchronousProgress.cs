/*
 * An IProgress whose Report raises ProgressChanged at once, on the reporting thread, unlike
 * Progress<T>, which posts to the synchronization context of its creator.
 */
using System;

namespace Bridezo.BankViewSupplemental
{
    public class SynchronousProgress<T> : IProgress<T>
    {
        public event EventHandler<T> ProgressChanged;

        public void Report(T value)
        {
            ProgressChanged?.Invoke(this, value);
        }
    }
}
