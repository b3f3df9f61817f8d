/*
 * Contract for handing an Action off to run on the UI thread.
 */
using System;

namespace BelbeRix {
    public interface UIThread {
        void RunOnUiThread(Action action);
    }
}
