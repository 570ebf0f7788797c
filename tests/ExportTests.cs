/*
 * Exercises exporting a recording through the local decoder's export decoder: each test adds an
 * export with an ExportReceiver, raises decoder events through _module.Events, and checks the text
 * calls the receiver records. The constructor gives every test instance its own folder holding a
 * small input file. Handles added through Export are collected so Dispose deletes them from the
 * decoder after the test, pass or fail. Further tests cover an add the decoder refuses, disposing
 * an ExportDecoder on a second station, and a rig that has no export support.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dranetia.Phoenix.UI.Tucson.Core;
using Dranetia.Phoenix.UI.Tucson.Exceptions;
using libTucson.Device;
using libTucson.Errors;
using libTucson.utils;
using Xunit;
using static Dranetia.Phoenix.UI.Tucson.Tests.AudioLocalModule;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>Exports on the local decoder, through the ExportDecoder and the subscriber that AddLocalDecoder set up.</summary>
    public class ExportTests : IClassFixture<AudioLocalModule>, IDisposable
    {
        private readonly AudioLocalModule _module;
        /// <summary>
        /// xUnit constructs this class once per test, and the Guid makes the folder name new each
        /// time, so outputs of different tests never meet.
        /// </summary>
        private readonly string _folder = Path.Combine(TestEnvironment.DecoderFolder, "exports-" + Guid.NewGuid().ToString("N"));
        private readonly string _input;
        private readonly List<uint> _handles = new List<uint>();

        public ExportTests(AudioLocalModule module)
        {
            _module = module;
            Directory.CreateDirectory(_folder);
            _input = Path.Combine(_folder, "recording.mkv");
            // The end-of-stream test expects exactly this text in the exported output file.
            File.WriteAllText(_input, "recorded video");
        }

        private IExportTo Exporter => _module.Config.ExportDecoder;

        /// <summary>
        /// Each call returns a new Guid-named path, so several exports in one test never share an
        /// output file.
        /// </summary>
        private string NewOutput() => Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".mkv");

        private uint Export(string input, ExportReceiver receiver)
        {
            var handle = Exporter.Add(input, NewOutput(), receiver);
            // Kept so that Dispose can delete the export even when an assert fails partway through
            // the test.
            _handles.Add(handle);
            return handle;
        }

        /// <summary>
        /// Deletes only the handles recorded by Export; exports added straight through Exporter.Add
        /// are not in the list.
        /// </summary>
        public void Dispose() => _handles.ForEach(Exporter.Delete);

        [Fact]
        public async Task ExportRunsToTheEndAndIsDeleted()
        {
            var receiver = new ExportReceiver();
            var output = NewOutput();
            var times = new List<StreamTime>();
            using (Exporter.TimestampProvider.Subscribe(times.Add))
            {
                // Added directly rather than through Export, because the test deletes this handle
                // itself and then checks that it is gone.
                var handle = Exporter.Add(_input, output, receiver);
                Assert.True(HasExport(handle));
                // Two calls means "Out" and then "EndOfStream" have both arrived, which is when
                // the output file is complete.
                await VideoRig.Eventually(() => receiver.Calls.Length == 2, 5000);
                Assert.Equal(new[] { "Out", "EndOfStream" }, receiver.Calls);
                Assert.Equal("recorded video", File.ReadAllText(output));

                // A timestamp for the handle should reach the TimestampProvider subscriber as a
                // StreamTime whose VideoId is the handle and whose TimeInMs is 1234.
                _module.Events.OnTimestamp(handle, 1234);
                Assert.Equal(1234, times.Single(t => t.VideoId == handle).TimeInMs);

                Exporter.Delete(handle);
                Assert.False(HasExport(handle));
                // After Delete, an end-of-stream event for the old handle must not reach the
                // receiver, so its call count stays at 2.
                _module.Events.OnVideoEvent("late", VideoEvent.EndOfStream, handle);
                Assert.Equal(2, receiver.Calls.Length);
            }
        }

        [Fact]
        public async Task DecoderErrorsReachTheReceiverAsText()
        {
            var receiver = new ExportReceiver();
            // The input file does not exist, so the first two calls are "Out" and the read-error
            // text; the test waits for both before raising the extra errors.
            var handle = Export(Path.Combine(_folder, "missing.mkv"), receiver);
            await VideoRig.Eventually(() => receiver.Calls.Length == 2, 5000);

            _module.Events.OnVxdStreamError(handle, new StreamError(3, "bad packet"));
            // A parsing error is expected to surface only as the generic unknown-error text.
            _module.Events.OnVxdError("parsing", VxdError.VXDE_PARSING, handle);
            Assert.Equal(new[]
            {
                "Out",
                "Error: The export stopped because the export file could not be read.",
                "Error: The export stopped because the video stream contained data that could not be read.",
                "Error: An unknown error occurred."
            }, receiver.Calls);
        }

        /// <summary>
        /// Each named code has a sentence of its own; a value outside them, here 99, falls back to
        /// the "could not be written" text.
        /// </summary>
        [Theory]
        [InlineData(FILEIO_ERROR_CODE.FILEIO_ERROR_OPENFORWRITE, "The export file could not be opened for writing.")]
        [InlineData(FILEIO_ERROR_CODE.FILEIO_ERROR_READ, "The export stopped because the export file could not be read.")]
        [InlineData(FILEIO_ERROR_CODE.FILEIO_ERROR_SEEK, "The export stopped because a position in the export file could not be reached.")]
        [InlineData(FILEIO_ERROR_CODE.FILEIO_ERROR_NOT_ALLOWED, "The export stopped because access to the export file was denied.")]
        [InlineData(FILEIO_ERROR_CODE.FILEIO_ERROR_NOSPACE, "The export stopped because there is not enough free space on the destination drive.")]
        [InlineData((FILEIO_ERROR_CODE)99, "The export stopped because the export file could not be written.")]
        public void FileErrorsReachTheReceiverAsText(FILEIO_ERROR_CODE code, string text)
        {
            var receiver = new ExportReceiver();
            var handle = Export(_input, receiver);
            _module.Events.OnVxdFileIOError(handle, new FileIOError(code));
            // Contains rather than Equal, because the receiver may already hold "Out" or other
            // calls before the injected error.
            Assert.Contains("Error: " + text, receiver.Calls);
        }

        [Fact]
        public void AnExportTheDecoderRefuses_ThrowsItsResponseStatus()
        {
            // The empty output path makes the decoder refuse the add, and the exception carries
            // the decoder's InvalidValue status.
            var e = Assert.Throws<DecoderResponseException>(() => Exporter.Add(_input, "", new ExportReceiver()));
            Assert.Equal(DecoderResponseStatus.InvalidValue, e.ResponseStatus);
        }

        [Fact]
        public void DisposeDeletesTheExportsFromTheDecoder()
        {
            using (var other = new OtherStation("127.0.0.70"))
            {
                var exporter = new ExportDecoder(other.Connection);
                var handle = exporter.Add(_input, NewOutput(), new ExportReceiver());
                // A second export whose handle is not kept shows that Dispose removes every
                // export, not just a known one.
                exporter.Add(_input, NewOutput(), new ExportReceiver());

                exporter.Dispose();
                var decoder = StandInDecoder.At(IPAddress.Parse("127.0.0.70"));
                lock (decoder)
                {
                    Assert.Empty(decoder.Exports);
                }
                Assert.False(exporter.OwnsHandle(handle));
                // After Dispose the exporter refuses any new export.
                Assert.Throws<ObjectDisposedException>(() => exporter.Add(_input, NewOutput(), new ExportReceiver()));
            }
        }

        [Fact]
        public async Task WithoutExportsTheLocalDecoderRefusesThem()
        {
            var rig = await VideoRig.StartAsync();
            try
            {
                // A rig started without arguments has no export support: its export decoder is the
                // null one, whose Add throws NotSupportedException.
                Assert.IsType<NullExportDecoder>(rig.Config.ExportDecoder);
                Assert.Throws<NotSupportedException>(() => rig.Config.ExportDecoder.Add(_input, NewOutput(), new ExportReceiver()));
            }
            finally
            {
                // The rig is stopped even when an assert fails, since decoders are shared between
                // tests.
                await rig.StopAsync();
            }
        }
    }
}
