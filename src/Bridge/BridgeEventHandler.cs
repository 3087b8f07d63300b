using System;
using System.Collections.Concurrent;
using Autodesk.Revit.UI;

namespace SelleLix.RevitPlugin.Bridge
{
    /// <summary>
    /// Runs the panel's queued work inside the Revit API context. Work is queued from any thread;
    /// raising PluginState.BridgeEvent has Revit call Execute, which runs and empties the queue.
    /// </summary>
    public class BridgeEventHandler : IExternalEventHandler
    {
        private readonly ConcurrentQueue<Action<UIApplication>> _work = new ConcurrentQueue<Action<UIApplication>>();

        public void Enqueue(Action<UIApplication> work) => _work.Enqueue(work);

        public void Execute(UIApplication app)
        {
            // One failing item is logged and the rest still run.
            while (_work.TryDequeue(out var work))
            {
                try { work(app); }
                catch (Exception ex)
                {
                    PluginLog.Write($"[Bridge] queued work failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        public string GetName() => "SelleLix bridge";
    }
}
