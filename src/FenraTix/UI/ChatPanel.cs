using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenraTix.UI
{
    /// <summary>
    /// The chat box on the HUD. Messages appear in the log and fade away after a while; Open shows a
    /// box to type in, Close(true) sends what was typed and hides it, Close(false) abandons it.
    ///
    /// Lines stay up while the box is open, because a line sent mid-sentence has to appear too.
    /// </summary>
    public sealed class ChatPanel
    {
        // How much is kept. Older lines are still shown when chat is opened, so a player who was
        // away for a while can read back over what happened.
        private const int HistoryLimit = 60;

        // How much of that is drawn at any one time: a few lines while someone is walking around,
        // more while someone is typing a reply.
        private const int LinesWhileClosed = 6;
        /// <summary>
        /// The open window must be at least as large as the closed one, or opening chat would show
        /// fewer lines.
        /// </summary>
        private const int LinesWhileOpen = 14;

        // How long a line stays on screen before it fades away, counted from when it was said.
        private const float VisibleSeconds = 12f;

        private readonly VisualElement _log;
        private readonly TextField _input;
        private readonly System.Action<string> _send;

        // Everything that has been said, oldest first. Drawing it is a separate step, from this list
        // every time there is anything new - the log keeps the markup a line was written with, the
        // lines on screen are built from it.
        private readonly List<Line> _history = new List<Line>();

        // What the log currently shows, so the same lines are not thrown away and drawn again on every
        // frame - a label means measuring its text, which is not cheap when it happens every frame.
        // Rebuilt only when something has changed what the window should hold.
        private string _shown;
        /// <summary>
        /// Count of lines ever added. Once the history is full, Count stops changing, so this is
        /// what tells a new line apart in the redraw key.
        /// </summary>
        private long _added;

        // One line of the log: what was said, whether it was a notice, and when.
        private readonly struct Line
        {
            public Line(string markup, bool isNotice, float time)
            {
                Markup = markup;
                IsNotice = isNotice;
                Time = time;
            }

            public string Markup { get; }
            public bool IsNotice { get; }
            public float Time { get; }
        }

        public ChatPanel(VisualElement log, TextField input, System.Action<string> send)
        {
            _log = log;
            _input = input;
            _send = send;

            // Caps typed lines at 200 characters. Text passed to AddChat or AddNotice is not
            // limited here.
            input.maxLength = Networking.GameServer.MaxChatLength;

            // Hidden until someone asks to type - a box sitting there the whole time would swallow the
            // W key walking would otherwise want.
            input.AddToClassList("hidden");
        }

        /// <summary>True while the box is up and should be holding the keyboard.</summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Open the box and put the caret in it. Anything typed before is cleared - an unfinished
        /// line does not survive the box being closed.
        /// </summary>
        public void Open()
        {
            IsOpen = true;
            _input.SetValueWithoutNotify("");
            _input.RemoveFromClassList("hidden");

            // Straight away and a moment later - the box has only just been shown, and its inner
            // element may not be ready to take focus yet. Firing twice is harmless.
            _input.schedule.Execute(FocusInput);
            // The delay is in milliseconds.
            _input.schedule.Execute(FocusInput).ExecuteLater(50);

            // So the lines that had faded are drawn again while the box is open.
            _shown = null;
        }

        // The caret goes to the text field's inner input element, which is made focusable first;
        // the field itself is focused as well.
        private void FocusInput()
        {
            // The box may have been closed before a scheduled call runs. Skipping it keeps a
            // closed field from taking focus back.
            if (!IsOpen)
            {
                return;
            }

            // Looked up by USS class; if no inner element is found, the field itself gets focus.
            var inner = _input.Q<VisualElement>(null, TextField.inputUssClassName) ?? _input;
            inner.focusable = true;
            inner.Focus();
            _input.Focus();
        }

        /// <summary>
        /// Take the box down. When <paramref name="send"/> is set and something was typed it is handed
        /// back out; when it is not, the partial line is dropped and chat is simply closed.
        /// </summary>
        public void Close(bool send)
        {
            if (!IsOpen)
            {
                return;
            }

            // The value is read before the box is hidden. A whitespace-only line trims to empty
            // and is not sent.
            var text = _input.value?.Trim() ?? "";

            IsOpen = false;
            _input.Blur();
            _input.AddToClassList("hidden");

            // So the log goes back to its closed view.
            _shown = null;

            if (send && text.Length > 0)
            {
                // Called after the box is already closed, so a send that adds a line redraws the
                // closed view.
                _send(text);
            }
        }

        /// <summary>Add a notice. Its text is used as markup.</summary>
        public void AddNotice(string text, float now)
        {
            Add(text, isNotice: true, now);
        }

        /// <summary>Add what someone said. <paramref name="text"/> is printed exactly, never read as markup.</summary>
        public void AddChat(string name, string text, float now)
        {
            // Only the name and text are escaped; the bold tags and colon around them stay markup.
            Add("<b><noparse>" + Plain(name) + "</noparse></b>: <noparse>" + Plain(text) + "</noparse>", isNotice: false, now);
        }

        // Text goes through this before it is wrapped in a `noparse` tag, so a player typing `<b>`
        // ends up on the screen as the characters they typed. Removing `noparse` tags from the text,
        // in any case and until none is left, keeps a player from closing the wrapper early.
        private static string Plain(string text)
        {
            // A null name or text becomes empty rather than throwing.
            string plain = text ?? "";
            for (string last = null; last != plain;)
            {
                last = plain;
                plain = Regex.Replace(plain, "</?noparse>", "", RegexOptions.IgnoreCase);
            }
            return plain;
        }

        private void Add(string markup, bool isNotice, float now)
        {
            _history.Add(new Line(markup, isNotice, now));
            _added++;

            while (_history.Count > HistoryLimit)
            {
                // Drops the oldest lines first, so the history never holds more than HistoryLimit
                // entries.
                _history.RemoveAt(0);
            }

            _shown = null;
            // Draws right away, so a new line shows without waiting for the next frame.
            Update(now);
        }

        /// <summary>
        /// Draw whatever should be showing right now, given that it is now seconds since the game
        /// started. A second thing this does is the fading - there is no timer to count down, just a
        /// line that has fallen outside of the window.
        /// </summary>
        public void Update(float now)
        {
            // The newest lines, so many at a time. The part this leaves out is not removed from the
            // log - it is still there, and a longer window will draw it again.
            var from = System.Math.Max(0, _history.Count - (IsOpen ? LinesWhileOpen : LinesWhileClosed));

            // And when it is not up, the ones old enough to have faded. Lines are added in time order,
            // so walking forward from the oldest drawn line is enough.
            if (!IsOpen)
            {
                // Stops at the first line still within VisibleSeconds. Lines after it are newer,
                // so none of them has faded. For example, at now = 30 a line said at 17 (13
                // seconds old) is skipped, and one said at 19 is kept.
                while (from < _history.Count && now - _history[from].Time > VisibleSeconds)
                {
                    from++;
                }
            }

            // Count and from alone can repeat. With 60 lines held and the box closed, from is 54
            // both before and after a new line arrives, so _added is what makes the key differ.
            var key = $"{IsOpen}:{from}:{_history.Count}:{_added}";

            if (key == _shown)
            {
                return;
            }

            _shown = key;

            // Every label is rebuilt from the history. None is reused between draws.
            _log.Clear();
            _log.EnableInClassList("chat-log--open", IsOpen);

            for (var i = from; i < _history.Count; i++)
            {
                // Lines ignore the pointer, so clicks pass through the log to whatever is beneath
                // it.
                var line = new Label(_history[i].Markup) { pickingMode = PickingMode.Ignore };
                line.enableRichText = true;
                line.AddToClassList("notice-line");
                // Every line carries notice-line; chat-line is added on top only for what players
                // said.
                line.EnableInClassList("chat-line", !_history[i].IsNotice);

                _log.Add(line);
            }
        }
    }
}
