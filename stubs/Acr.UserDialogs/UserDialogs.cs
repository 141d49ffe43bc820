// Stand-in for the Acr.UserDialogs package: toasts, the loading dialog, prompts and confirms, shown through the stand-in phone.
using System;

namespace Acr.UserDialogs
{
	public static class UserDialogs
	{
		public static IUserDialogs Instance { get; } = new PhoneUserDialogs();
	}

	public interface IUserDialogs
	{
		void Toast(ToastConfig config);
		IProgressDialog Loading(string title, Action onCancel = null, string cancelText = null, bool show = false, MaskType? maskType = null);
		IDisposable Prompt(PromptConfig config);
		IDisposable Confirm(ConfirmConfig config);
	}

	public interface IProgressDialog
	{
		bool IsShowing { get; }
		void Show();
		void Hide();
	}

	public enum MaskType
	{
		Black
	}

	public enum InputType
	{
		Name,
		Email
	}

	public class ToastConfig
	{
		public ToastConfig(string message)
		{
			Message = message;
		}

		internal string Message { get; }

		/// <summary>
		/// These setters return the config without keeping the color or duration; the real package
		/// applies them to the toast.
		/// </summary>
		public ToastConfig SetBackgroundColor(System.Drawing.Color color)
		{
			return this;
		}

		public ToastConfig SetMessageTextColor(System.Drawing.Color color)
		{
			return this;
		}

		public ToastConfig SetDuration(int milliseconds)
		{
			return this;
		}
	}

	public class PromptConfig
	{
		public string Title { get; set; }
		public string Message { get; set; }
		public string OkText { get; set; }
		public string Placeholder { get; set; }
		public InputType InputType { get; set; }
		public Action<PromptResult> OnAction { get; set; }
	}

	public class PromptResult
	{
		public PromptResult(bool ok, string value)
		{
			Ok = ok;
			Value = value;
		}

		public bool Ok { get; }
		public string Value { get; }
	}

	public class ConfirmConfig
	{
		public string Title { get; set; }
		public string Message { get; set; }
		public string OkText { get; set; }
		public string CancelText { get; set; }
		public Action<bool> OnAction { get; set; }
	}

	class PhoneUserDialogs : IUserDialogs
	{
		const string Cancel = "Cancel";

		public void Toast(ToastConfig config)
		{
			Phone.Phone.Print("[toast] " + config.Message);
		}

		/// <summary>
		/// The show, onCancel, cancelText and maskType arguments are ignored here: the dialog stays
		/// hidden until Show is called. The real package shows it at once when show is true.
		/// </summary>
		public IProgressDialog Loading(string title, Action onCancel = null, string cancelText = null, bool show = false, MaskType? maskType = null)
		{
			return new ProgressDialog(title);
		}

		public IDisposable Prompt(PromptConfig config)
		{
			Ask(config);
			return new Dialog();
		}

		async void Ask(PromptConfig config)
		{
			var ok = config.OkText ?? "Ok";
			var result = await Phone.Phone.ShowDialog(config.Title, config.Message, new[] { ok, Cancel }, true, config.Placeholder);
			config.OnAction?.Invoke(new PromptResult(result.Button == ok, result.Text ?? ""));
		}

		public IDisposable Confirm(ConfirmConfig config)
		{
			Ask(config);
			return new Dialog();
		}

		async void Ask(ConfirmConfig config)
		{
			var ok = config.OkText ?? "Ok";
			var result = await Phone.Phone.ShowDialog(config.Title, config.Message, new[] { ok, config.CancelText ?? Cancel });
			config.OnAction?.Invoke(result.Button == ok);
		}
	}

	// The handle the callers dispose once they have the answer; by then the phone has closed the dialog.
	class Dialog : IDisposable
	{
		public void Dispose()
		{
		}
	}

	class ProgressDialog : IProgressDialog
	{
		readonly string _title;

		public ProgressDialog(string title)
		{
			_title = title;
		}

		public bool IsShowing { get; private set; }

		public void Show()
		{
			if (IsShowing)
				return;
			IsShowing = true;
			Phone.Phone.Print("[" + _title + "...]");
		}

		public void Hide()
		{
			if (!IsShowing)
				return;
			IsShowing = false;
			Phone.Phone.Print("[" + _title + " done]");
		}
	}
}
