/*
 * Hands out one ImmersivePtzOperations per controller, cached in a concurrent map keyed by the
 * controller instance. Creating an entry subscribes to the controller's Disposing and Added
 * events. Added restores the cached operations' state. Disposing unsubscribes Added, removes the
 * entry and disposes the operations, so the next Get for that controller builds a fresh one.
 */
using System;
using System.Collections.Concurrent;

using Dranetia.Phoenix.Common.Logging;

namespace Dranetia.Phoenix.UI.Tucson.Core.Immersive
{
    public class ImmersivePtzOperationsFactory : IImmersivePtzOperationsFactory
    {
        private readonly ConcurrentDictionary<ITucsonController, ImmersivePtzOperations> _operationsMap;

        public ImmersivePtzOperationsFactory()
        {
            _operationsMap = new ConcurrentDictionary<ITucsonController, ImmersivePtzOperations>();
        }

        /// <summary>
        /// Returns null when the source or its controller is null, or when creation throws; the
        /// failure is only logged.
        /// </summary>
        public IImmersivePtzOperations Get(IHaveTucsonController tucsonControllerSource)
        {
            ImmersivePtzOperations toReturn = null;

            try
            {
                if (tucsonControllerSource?.TucsonController != null)
                {
                    // The key is the controller, not the source, so two sources sharing one
                    // controller get the same operations object.
                    toReturn = _operationsMap.GetOrAdd(tucsonControllerSource.TucsonController, k => MakeNew(tucsonControllerSource));
                }
                else
                {
                    Log.Warn("Must be a valid, non-null TucsonController.");
                }
            }
            catch (Exception ex)
            {
                Log.WarnException(ex);
            }

            return toReturn;
        }

        private ImmersivePtzOperations MakeNew(IHaveTucsonController tucsonControllerSource)
        {
            var toReturn = new ImmersivePtzOperations(tucsonControllerSource);

            tucsonControllerSource.TucsonController.Disposing += TucsonController_Disposing;
            tucsonControllerSource.TucsonController.Added += TucsonController_Added;

            return toReturn;
        }

        private async void TucsonController_Added(object sender, EventArgs e)
        {
            var source = sender as ITucsonController;
            if (source == null)
            {
                Log.Warn("Sender must be a valid, non-null ITucsonController.");
                return;
            }

            ImmersivePtzOperations operations;
            // Events from controllers that were never stored in the map are logged and ignored.
            if (!_operationsMap.TryGetValue(source, out operations))
            {
                Log.WarnFormat1("Couldn't find ImmersivePtzOperations for {0}.", source.Id);
                return;
            }

            // This is an async void handler, so the code raising the event does not wait for
            // RestoreState to finish.
            await operations.RestoreState();
        }

        private void TucsonController_Disposing(object sender, EventArgs e)
        {
            var source = sender as ITucsonController;

            source.Added -= TucsonController_Added;

            ImmersivePtzOperations operations;
            if (_operationsMap.TryRemove(source, out operations))
            {
                operations.Dispose();
            }
            else
            {
                Log.WarnFormat1("Couldn't find ImmersivePtzOperations for {0}.", source.Id);
            }
        }
    }
}
