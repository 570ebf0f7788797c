/*
 * Queues audio operations for a decoder onto a task loop and keeps `_knownAudio`, keyed by model
 * id, as this side's record of which streams should be playing. Public methods check arguments,
 * wrap the work in a NamedTask tagged with the calling method's name and the model id, and return
 * the loop's Task. The Core methods call the tombstone interface and update the model and the
 * dictionary. RestoreAudio and DeleteUnknownAudio compare the dictionary with the decoder's
 * reported handles in each direction. The constructor starts the loop and logs every executed
 * task; Dispose unsubscribes and disposes the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Dranetia.Phoenix.Common.Threading;
using Dranetia.Phoenix.DataTypes.Extensions;
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.Interfaces.Log;
using Dranetia.Phoenix.UI.Tucson.Core.DecoderTasks;
using Dranetia.Phoenix.UI.Tucson.Core.Models;
using Dranetia.Phoenix.UI.Tucson.Exceptions;
using Dranetia.Phoenix.UI.Tucson.Extensions;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    public class AudioDecoder : IDisposable
    {
        private readonly ITombstoneAudioInterface _tombstoneAudioInterface;
        private readonly ITaskLoop<NamedTask> _taskLoop;
        /// <summary>
        /// Entries are added only by AudioAddCore after the decoder add returns, removed by
        /// AudioDeleteCore when removeModel is true, and emptied by RemoveAllAudio.
        /// </summary>
        internal readonly ConcurrentDictionary<int, AudioModel> _knownAudio;

        public AudioDecoder(ITombstoneAudioInterface tombstoneAudioInterface, ILogger logger) : 
            this(tombstoneAudioInterface, logger, new TaskLoop<NamedTask>())
        {
        }

        public AudioDecoder(ITombstoneAudioInterface tombstoneAudioInterface, ILogger logger, ITaskLoop<NamedTask> taskLoop)
        {
            // Only the decoder interface is checked here.
            if (tombstoneAudioInterface == null)
            {
                throw new ArgumentNullException();
            }

            Logger = logger;
            _knownAudio = new ConcurrentDictionary<int, AudioModel>();
            _tombstoneAudioInterface = tombstoneAudioInterface;
            _taskLoop = taskLoop;
            // Subscribed before Start so tasks run by the loop reach the timing log.
            _taskLoop.TaskExecuted += TaskLoop_TaskExecuted;
            _taskLoop.Start();
        }

        private ILogger Logger { get; }

        /// <summary>
        /// Reuses the parameter that AudioAddCore last stored on the model.
        /// </summary>
        public Task AudioAdd(AudioModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }
            return AudioAdd(model, model.LastPlayParameter);
        }

        public Task AudioAdd(AudioModel model, PlayParameter playParameter)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // The model id becomes the task's related id, so the timing log names the stream.
            return AddTask(() => AudioAddCore(model, playParameter), model.Id);
        }

        public Task AudioDelete(AudioModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // Set on the caller's thread before queueing, so the state changes even if the queued
            // delete is skipped or throws.
            model.RecoveryData.StreamRecoveryState = StreamRecoveryState.Unrecoverable;
            return AddTask(() => AudioDeleteCore(model, true), model.Id);
        }

        public Task DeleteAdd(AudioModel model, PlayParameter playParameter)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // Both steps run inside one queued task. The model stays in `_knownAudio` during the
            // delete. If the delete rethrows, the add is skipped. If the model was unknown, the
            // delete only logs, and the add still adds the model.
            return AddTask(() =>
            {
                AudioDeleteCore(model, false);
                var param = playParameter ?? model.LastPlayParameter;
                AudioAddCore(model, param);
            }, model.Id);
        }

        public Task RemoveAllAudio(AudioStatus audioStatus = null)
        {
            return AddTask(() =>
            {
                if (audioStatus == null)
                {
                    try
                    {
                        audioStatus = _tombstoneAudioInterface.GetStatus();
                    }
                    catch (DecoderResponseException exception)
                    {
                        Logger.Exception(exception);
                        // Returning before the Clear keeps `_knownAudio` unchanged when the status
                        // cannot be read.
                        return;
                    }
                }

                // Cleared before the deletes, so a failed delete, or audio the decoder no longer
                // has, still leaves no model that restore would add back.
                _knownAudio.Clear();

                // With no handles on the decoder there is nothing to delete.
                if (audioStatus.HandleList.Count <= 0)
                {
                    return;
                }

                // A failed delete is logged and the loop moves on to the next handle.
                foreach (var handle in audioStatus.HandleList)
                {
                    try
                    {
                        _tombstoneAudioInterface.AudioDelete(handle);
                    }
                    catch (DecoderResponseException exception)
                    {
                        Logger.Exception($"Exception while trying to delete. Handle={handle}, " +
                                         $"DecoderResponseStatus = {exception.ResponseStatus}.", exception);
                    }
                }
            });
        }

        public Task<AudioStatus> GetStatus()
        {
            AudioStatus status = null;
            // The action writes the result into the captured local.
            return AddTask(() =>
            {
                status = _tombstoneAudioInterface.GetStatus();
                Logger.Debug("Getting audio status.");
            })
            .ContinueWith(getTask =>
            {
                // This rethrows the action's own exception rather than an AggregateException, so
                // the returned task faults instead of yielding null.
                getTask.GetAwaiter().GetResult();
                return status;
            });
        }
        
        /// <summary>
        /// Streams still on the decoder are only reported in the log, not deleted.
        /// </summary>
        public void Dispose()
        {
            if (_knownAudio.Count > 0)
            {
                Logger.Warn($"Audio decoder left {_knownAudio.Count} remaining audio streams.");
            }

            _taskLoop.TaskExecuted -= TaskLoop_TaskExecuted;
            ((IDisposable)_taskLoop).Dispose();
        }

        /// <summary>
        /// Deletes decoder handles that no known model holds. Example: the decoder reports {3, 5,
        /// 7} and one model holds 5, so 3 and 7 are deleted. Unlike RemoveAllAudio, a failing
        /// GetStatus faults the returned task.
        /// </summary>
        internal Task DeleteUnknownAudio(AudioStatus audioStatus = null)
        {

            return AddTask(() =>
            {
                if (audioStatus == null)
                {
                    audioStatus = _tombstoneAudioInterface.GetStatus();
                }

                var knownHandles = _knownAudio.Values.Select(model => model.Handle);
                // Except is a lazy set difference, run during the foreach; a handle repeated in
                // HandleList is deleted once.
                var unknownHandles = audioStatus.HandleList.Except(knownHandles);

                foreach (var handle in unknownHandles)
                {
                    Logger.Debug($"Deleting unknown audio {handle}.");
                    
                    try
                    {
                        _tombstoneAudioInterface.AudioDelete(handle);
                    }
                    catch (DecoderResponseException exception)
                    {
                        Logger.Exception($"Exception while trying to delete unknown audio. Handle={handle}, " +
                                         $"DecoderResponseStatus = {exception.ResponseStatus}.", exception);
                    }
                }
            });
        }

        /// <summary>
        /// Re-adds each known model whose handle the decoder no longer reports. Example: models
        /// hold 4 and 9 and the decoder reports {9}, so the model with 4 is re-added and gets a new
        /// handle. With no known models, the decoder is not queried.
        /// </summary>
        internal Task RestoreAudio(AudioStatus audioStatus = null)
        {
            return AddTask(() =>
            {
                if (_knownAudio.Count == 0)
                {
                    return;
                }

                if (audioStatus == null)
                {
                    audioStatus = _tombstoneAudioInterface.GetStatus();
                }

                foreach (var model in _knownAudio.Values)
                {
                    if (!audioStatus.HandleList.Contains(model.Handle))
                    {
                        try
                        {
                            AudioAddCore(model, model.LastPlayParameter);
                        }
                        catch (DecoderResponseException exception)
                        {
                            // The model stays in `_knownAudio`, so a later restore tries it again.
                            Logger.Exception($"Exception while trying to restore audio {model}, " +
                                             $"DecoderResponseStatus = {exception.ResponseStatus}.", exception);
                        }
                    }
                }
            });
        }

        internal AudioModel GetAudioModelByHandle(uint handle)
        {
            // Null when no model has the handle.
            return _knownAudio.Values.FirstOrDefault(model => model.Handle == handle);
        }

        /// <summary>
        /// Only a speed of exactly 1.0 is sent. Any other speed, such as 0 or 2, is logged and
        /// leaves the model untouched and not added.
        /// </summary>
        protected virtual void AudioAddCore(AudioModel model, PlayParameter playParameter)
        {
            Logger.Debug($"Adding audio, {model.Id}-{playParameter}  {model.Uri}.");

            if (playParameter.Speed != 1.0)
            {
                Logger.Debug($"Audio not added, speed={playParameter.Speed}.");
                return;
            }

            // HLS always uses TCP. Any non-live parameter also uses TCP. A non-HLS live parameter
            // gives false.
            var forceTcp = model.Protocol == Interfaces.Streaming.ProtocolType.Hls || !playParameter.IsLive();
            // Stored before the decoder call, so it stays recorded even when AudioAdd throws and
            // the handle is not replaced.
            model.LastPlayParameter = playParameter.MakeCopy();
            model.Handle = _tombstoneAudioInterface.AudioAdd(model.Uri, playParameter.ConvertToPlayState(), forceTcp);
            // An existing entry for the id is kept as it is, even when it is a different instance
            // from this model.
            if (!_knownAudio.ContainsKey(model.Id))
            {
                _knownAudio.AddOrUpdate(model.Id, model, (k, v) => model);
            }

            model.IsPlaying = true;
        }

        /// <summary>
        /// Unknown models make no decoder call. An InvalidValue response is logged and treated as
        /// deleted. Other response statuses are rethrown after logging, leaving the model in
        /// `_knownAudio` and IsPlaying unchanged.
        /// </summary>
        protected virtual void AudioDeleteCore(AudioModel model, bool removeModel)
        {
            if (!_knownAudio.ContainsKey(model.Id))
            {
                Logger.Debug($"Cannot delete audio {model}. It is not in the list of known audio.");
                return;
            }

            Logger.Debug($"Deleting audio, {model} - Remove Model={removeModel}.");
            try
            {
                _tombstoneAudioInterface.AudioDelete(model.Handle);
            }
            catch (DecoderResponseException exception)
            {
                Logger.Exception($"AudioDelete for {model} failed with: ", exception);
                if (exception.ResponseStatus != DecoderResponseStatus.InvalidValue)
                {
                    throw;
                }
            }
            if (removeModel)
            {
                model.IsPlaying = false;
                _knownAudio.TryRemove(model.Id, out model);
            }
        }
        
        /// <summary>
        /// Each task gets its own CancellationTokenSource. With no relatedId, the task's RelatedId
        /// is null.
        /// </summary>
        protected Task AddTask(Action action, int? relatedId = null, [CallerMemberName] string name = "Unspecified")
        {
            return AddTask(action, (a, n) =>
                new NamedTask(a, n, new System.Threading.CancellationTokenSource(), relatedId?.ToString()), name);
        }

        /// <summary>
        /// The name is forwarded explicitly by the other overload, so the public method's name, not
        /// "AddTask", reaches the task.
        /// </summary>
        protected Task AddTask(Action action, Func<Action, string, NamedTask> taskBuilder, [CallerMemberName] string name = "Unspecified")
        {
            return _taskLoop.AddTask(taskBuilder(action, name));
        }

        private void TaskLoop_TaskExecuted(object sender, TaskExecutedEventArgs<NamedTask> e)
        {
            var task = e.ExecutedTask;
            Logger.Debug(task.Name + " for " + task.RelatedId + " to the audio decoder " +
                         $"lived {task.Age} took {e.Duration}.");
        }
    }
}
