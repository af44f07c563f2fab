using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Alnotor.CompactForms
{
	/// <summary>
	/// The stack of screens of the compact client. Each screen is a form shown inside the owner
	/// form, on top of the previous one; when it closes it leaves the stack and Closed is raised
	/// with the closed form as sender. Screens pass values to each other through Session.
	/// </summary>
	public static class FormStack
	{
		private static readonly List<Form> stack = new List<Form>();

		/// <summary>
		/// Values shared between the screens; a missing key reads as null.
		/// </summary>
		public static readonly Hashtable Session = new Hashtable();

		/// <summary>
		/// The main window that hosts the screens.
		/// </summary>
		public static Form OwnerForm { get; set; }

		/// <summary>
		/// Raised after a screen has closed and left the stack; sender is the closed form.
		/// </summary>
		public static event EventHandler Closed;

		public static int StackCount
		{
			get { return stack.Count; }
		}

		public static IEnumerable<Form> Forms
		{
			get { return stack.ToArray(); }
		}

		public static Form Show(Type formType)
		{
			return Show(formType, true);
		}

		/// <summary>
		/// Creates the screen of the given type and shows it on top of the stack. A screen shown
		/// with visible false works behind the owner's own controls.
		/// </summary>
		public static Form Show(Type formType, bool visible)
		{
			Form form = (Form)Activator.CreateInstance(formType);
			stack.Add(form);
			bool closed = false;
			EventHandler onClosed = delegate
			{
				if (closed)
					return;
				closed = true;
				stack.Remove(form);
				if (OwnerForm != null && OwnerForm.Controls.Contains(form))
					OwnerForm.Controls.Remove(form);
				if (Closed != null)
					Closed(form, EventArgs.Empty);
			};
			form.FormClosed += delegate { onClosed(form, EventArgs.Empty); };
			form.Disposed += onClosed;

			if (OwnerForm != null)
			{
				form.TopLevel = false;
				form.FormBorderStyle = FormBorderStyle.None;
				form.Dock = DockStyle.Fill;
				OwnerForm.Controls.Add(form);
			}
			form.Show();
			if (visible)
			{
				form.BringToFront();
				form.Focus();
			}
			else
				form.SendToBack();
			return form;
		}

		/// <summary>
		/// Runs the method on the owner form's thread.
		/// </summary>
		public static object Invoke(Delegate method)
		{
			if (OwnerForm != null && OwnerForm.InvokeRequired)
				return OwnerForm.Invoke(method);
			return method.DynamicInvoke();
		}
	}
}
