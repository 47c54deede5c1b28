/*
 * Runs the file dialogs of FileOprationImpl the way a user would. A test first arms Answer and
 * then calls the dialog method, which blocks in its modal loop while Answer's timer ticks on that
 * same loop. On each tick, the timer finds the newest open form, stores the first plain ComboBox
 * text as the shown filter, types the quoted paths into the last plain ComboBox and clicks the
 * named button. Each test then checks the returned paths, the filter text and which files the
 * service reported as unsupported.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MovieMaker.Bll.Services;
using MovieMaker.Communication.ITF;
using Xunit;

namespace MovieMaker.Bll.Tests
{
    /// <summary>
    /// The Windows Forms dialogs run for real (under Xvfb); a timer on the dialog's own message
    /// loop types the file names and presses the dialog's button, as a user would.
    /// </summary>
    [Collection("Engine")]
    public class DialogTests
    {
        private readonly FileOprationImpl m_fileOpration = new FileOprationImpl(new TestLog(), new IPCContainer());
        /// <summary>
        /// Set from inside the timer tick, so it only holds a value after the dialog call has
        /// returned.
        /// </summary>
        private string m_shownFilter;

        private static IEnumerable<Control> All(Control control)
        {
            // Depth first with the parent before its children, so First returns the outermost
            // matching control.
            return new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(All));
        }

        private void Answer(IEnumerable<string> paths, string button)
        {
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // A tick can come before the dialog is open; with no form it returns and the next
                // 200 ms tick tries again. Only a found dialog stops the timer.
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault();
                if (dialog == null)
                {
                    return;
                }
                timer.Stop();
                // The exact type test leaves out ComboBox subclasses; the first plain box is read
                // as the filter and the last is used for the file names.
                var comboBoxes = All(dialog).OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).ToList();
                m_shownFilter = comboBoxes.First().Text;
                // Each path is wrapped in double quotes and the quoted paths are joined by spaces,
                // so one text box carries several names.
                comboBoxes.Last().Text = string.Join(" ", paths.Select(p => "\"" + p + "\""));
                All(dialog).OfType<Button>().First(b => b.Text == button).PerformClick();
            };
            timer.Start();
        }

        private static List<string> MakeFiles(params string[] names)
        {
            string folder = Media.NewFolder("pick");
            return names.Select(name => Media.Copy(Media.Picture, folder, name)).ToList();
        }

        [Fact]
        public void ChosenFilesComeBackNaturallySortedAndUnsupportedOnesAreReportedOnce()
        {
            var files = MakeFiles("clip10.mp4", "clip2.mp4", "Clip1.mov", "notes.txt");
            Answer(files, "Open");

            var chosen = m_fileOpration.GetFiles();

            Assert.Equal("All Supported Files", m_shownFilter);
            Assert.Equal(new[] { "Clip1.mov", "clip2.mp4", "clip10.mp4" }, chosen.Select(Path.GetFileName));
            // The unsupported list is handed out once and is empty afterwards, as the next
            // assertion shows.
            Assert.Equal(new[] { files[3] }, m_fileOpration.GetErrorFormatFiles());
            Assert.Empty(m_fileOpration.GetErrorFormatFiles());
        }

        [Theory]
        [InlineData("GetOnlyAudioFiles", "song.mp3", "clip.mp4")]
        [InlineData("GetFilesWithoutAudio", "pic.gif", "song.mp3")]
        [InlineData("GetFilesWithoutAudioAndGif", "pic.tif", "pic.gif")]
        [InlineData("GetFilesWithoutAudioAndGifAndTif", "pic.png", "pic.tif")]
        public void EachFilterKeepsOnlyItsFormats(string method, string accepted, string rejected)
        {
            var files = MakeFiles(accepted, rejected);
            Answer(files, "Open");

            // Each filter method is looked up by name and invoked with true as its single
            // argument.
            var chosen = (List<string>)typeof(FileOprationImpl).GetMethod(method).Invoke(m_fileOpration, new object[] { true });

            Assert.Equal(new[] { files[0] }, chosen);
            Assert.Equal(new[] { files[1] }, m_fileOpration.GetErrorFormatFiles());
        }

        [Fact]
        public void SaveDialogReturnsTheChosenPath()
        {
            string target = Path.Combine(Media.NewFolder("save"), "movie.mp4");
            Answer(new[] { target }, "Save");

            string chosen = m_fileOpration.SaveFileByCommDialog(Path.GetDirectoryName(target), "Video Files|*.mp4", "Export", "movie", "mp4");

            Assert.Equal("Video Files", m_shownFilter);
            Assert.Equal(target, chosen);
        }
    }
}
