/*
 * A stream model for audio that takes its ids from a shared counter and records an AddStatus under
 * a lock.
 */
using System;

using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.Interfaces.Streaming;
using Dranetia.Phoenix.UI.Tucson.Properties;

namespace Dranetia.Phoenix.UI.Tucson.Core.Models
{
    public class AudioModel : StreamModel
    {
        /// <summary>
        /// Shared by all instances. Each construction takes the current value and then increments
        /// it, so ids run 7000, 7001 and so on.
        /// </summary>
        private static int IdCounter = 7000;
        private readonly object _setStatusLock = new object();

        public AddStatus AddStatus { get; private set; }

        /// <summary>
        /// Without a play parameter, a live one is built from the LiveBuffer setting.
        /// </summary>
        public AudioModel(string uri, ProtocolType protocol)
            : this(uri, PlayParameter.CreateLivePlayParameter(Settings.Default.LiveBuffer), protocol)
        {
        }

        public AudioModel(string uri, PlayParameter param, ProtocolType protocol)
            : base(uri, param, IdCounter++, protocol)
        {
            // These checks run only after the base constructor has already stored the values.
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }
            if (param == null)
            {
                throw new ArgumentNullException(nameof(param));
            }
        }

        public void SetAddStatus(AddStatus status)
        {
            lock (_setStatusLock)
            {
                AddStatus = status;
            }
        }
    }
}
