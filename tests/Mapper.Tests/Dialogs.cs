using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Mapper.Tests
{
	/// <summary>
	/// Answers the modal dialogs that a test brings up, in order, as a user would: types the file
	/// name into a file dialog, then clicks the button. Each dialog's caption and message are kept
	/// in Shown; one with no answer waiting is closed.
	/// </summary>
	internal sealed class Dialogs : IDisposable
	{
		private readonly Timer _timer = new Timer();
		private readonly Queue<string[]> _answers = new Queue<string[]>();
		private readonly HashSet<Form> _answered = new HashSet<Form>();

		public readonly List<string> Shown = new List<string>();

		public Dialogs()
		{
			_timer.Interval = 50;
			_timer.Tick += delegate { AnswerDialog(); };
			_timer.Start();
		}

		public void Answer(string buttonText, string fileName = null)
		{
			_answers.Enqueue(new string[] { buttonText, fileName });
		}

		public void Dispose()
		{
			_timer.Dispose();
		}

		private void AnswerDialog()
		{
			Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal && form.Visible && !_answered.Contains(form));
			if (dialog == null)
			{
				return;
			}
			_answered.Add(dialog);
			// A file dialog shows the same form each time.
			EventHandler forget = null;
			forget = delegate
			{
				_answered.Remove(dialog);
				dialog.VisibleChanged -= forget;
			};
			dialog.VisibleChanged += forget;
			// Mono's message box draws its text itself and keeps it in this field.
			FieldInfo messageField = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
			Shown.Add(dialog.Text + ": " + (messageField == null ? null : messageField.GetValue(dialog)));
			if (_answers.Count == 0)
			{
				dialog.Close();
				return;
			}

			string[] answer = _answers.Dequeue();
			List<Control> controls = dialog.Controls.Cast<Control>().ToList();
			if (answer[1] != null)
			{
				controls.OfType<ComboBox>().First(box => box.GetType() == typeof(ComboBox) &&
					box.DropDownStyle == ComboBoxStyle.DropDown).Text = answer[1];
			}
			Button answerButton = controls.OfType<Button>().First(button => button.Text == answer[0]);
			// Clicked after the tick, so that a dialog the click brings up is answered too.
			dialog.BeginInvoke(new MethodInvoker(answerButton.PerformClick));
		}
	}
}
