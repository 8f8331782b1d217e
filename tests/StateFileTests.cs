/*
 * Round-trips jog and sequence states through XmlSerializer and a temporary file, then checks that
 * every field comes back unchanged. save_and_open writes the state to a uniquely named temp file,
 * reads it back with the same serializer and deletes the file afterwards. Each test fills every
 * slot of the array with values that depend on its index. A swapped or dropped entry then fails
 * the slot-by-slot comparison.
 */
using System.IO;
using System.Xml.Serialization;
using DalmeVex;
using Xunit;

namespace DalmeVex.Tests
{
    // File > Save writes these states with XmlSerializer, File > Open reads them back.
    public class StateFileTests
    {
        private static T save_and_open<T>(T state, string ext)
        {
            // A random name keeps runs from sharing a file; ext only changes the name, and the
            // content is the same XML either way.
            string filename = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ext);
            try
            {
                var serializer = new XmlSerializer(typeof(T));
                // Disposing the writer before reading flushes its buffered text to disk.
                using (TextWriter writer = new StreamWriter(filename))
                {
                    serializer.Serialize(writer, state);
                }
                using (var reader = new StreamReader(filename))
                {
                    return (T)serializer.Deserialize(reader);
                }
            }
            finally
            {
                // Runs whether serialization succeeds or throws, so no temp file is left behind.
                File.Delete(filename);
            }
        }

        [Fact]
        public void Jog_file_keeps_all_8_axes()
        {
            // Assigning by index relies on the constructor already creating axes with at least 8
            // slots.
            var axis_params = new Axis_state();
            for (int i = 0; i < 8; i++)
            {
                // For i = 5: address 6, min_speed 1.0, max_speed 35, default_speed 15.4, limits
                // -6000 and 12000.
                axis_params.axes[i] = new Axis
                {
                    address = i + 1,
                    min_speed = 0.2 * i,
                    max_speed = 30 + i,
                    default_speed = 10.4 + i,
                    ccw_limit = -1000 * (i + 1),
                    cw_limit = 2000 * (i + 1),
                    acceleration = 0.167 * (i + 3),
                    deceleration = 0.167 * (i + 5)
                };
            }

            var opened = save_and_open(axis_params, ".jog");

            Assert.Equal(8, opened.axes.Length);
            for (int i = 0; i < 8; i++)
            {
                Assert.Equal(i + 1, opened.axes[i].address);
                // Doubles are compared exactly, so the saved text must restore each value bit for
                // bit.
                Assert.Equal(0.2 * i, opened.axes[i].min_speed);
                Assert.Equal(30 + i, opened.axes[i].max_speed);
                Assert.Equal(10.4 + i, opened.axes[i].default_speed);
                Assert.Equal(-1000 * (i + 1), opened.axes[i].ccw_limit);
                Assert.Equal(2000 * (i + 1), opened.axes[i].cw_limit);
                Assert.Equal(0.167 * (i + 3), opened.axes[i].acceleration);
                Assert.Equal(0.167 * (i + 5), opened.axes[i].deceleration);
            }
        }

        [Fact]
        public void Seq_file_keeps_all_16_sequences()
        {
            var sequence_state = new Seq_state();
            for (int i = 0; i < 16; i++)
            {
                // For i = 5: Axis "2", Cmd "SN", Value "0", Speed 17.34.
                sequence_state.sequences[i] = new Seq
                {
                    Seq_no = i + 1,
                    Axis = ((i / 4) + 1).ToString(),
                    Cmd = i % 2 == 0 ? "S+" : "SN",
                    Value = (i * 1000 - 5000).ToString(),
                    Speed = 12.34m + i
                };
            }

            var opened = save_and_open(sequence_state, ".seq");

            Assert.Equal(16, opened.sequences.Length);
            for (int i = 0; i < 16; i++)
            {
                Assert.Equal(i + 1, opened.sequences[i].Seq_no);
                Assert.Equal(((i / 4) + 1).ToString(), opened.sequences[i].Axis);
                Assert.Equal(i % 2 == 0 ? "S+" : "SN", opened.sequences[i].Cmd);
                Assert.Equal((i * 1000 - 5000).ToString(), opened.sequences[i].Value);
                Assert.Equal(12.34m + i, opened.sequences[i].Speed);
            }
        }
    }
}
