using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AppWriter.Xaml.Elements
{
	/// <summary>
	/// A text field with an error line under it (ErrorMessage, shown while HasError). Content is
	/// its text; ContentChanged is raised on every change.
	/// </summary>
	[TemplatePart(Name = "PART_TextBox", Type = typeof(TextBox))]
	public class FloatingHintTextBox : Control
	{
		public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(nameof(Content), typeof(string), typeof(FloatingHintTextBox), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty HasErrorProperty = DependencyProperty.Register(nameof(HasError), typeof(bool), typeof(FloatingHintTextBox));
		public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register(nameof(ErrorMessage), typeof(string), typeof(FloatingHintTextBox));

		private TextBox _textBox;

		public event TextChangedEventHandler ContentChanged;

		static FloatingHintTextBox()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(FloatingHintTextBox), new FrameworkPropertyMetadata(typeof(FloatingHintTextBox)));
		}

		public string Content
		{
			get { return (string)GetValue(ContentProperty); }
			set { SetValue(ContentProperty, value); }
		}

		public bool HasError
		{
			get { return (bool)GetValue(HasErrorProperty); }
			set { SetValue(HasErrorProperty, value); }
		}

		public string ErrorMessage
		{
			get { return (string)GetValue(ErrorMessageProperty); }
			set { SetValue(ErrorMessageProperty, value); }
		}

		public bool IsContentNullOrEmpty => string.IsNullOrEmpty(Content);

		public void ClearContent()
		{
			Content = "";
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			_textBox = GetTemplateChild("PART_TextBox") as TextBox;
			if (_textBox != null)
				_textBox.TextChanged += (sender, e) => ContentChanged?.Invoke(this, e);
		}

		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			// Focus given to the control goes on to its text field.
			if (e.NewFocus == this && _textBox != null)
				_textBox.Focus();
		}
	}

	/// <summary>
	/// A password field with an error state (HasError); PasswordChanged is raised on every change.
	/// </summary>
	[TemplatePart(Name = "PART_PasswordBox", Type = typeof(PasswordBox))]
	public class FloatingHintPasswordBox : Control
	{
		public static readonly DependencyProperty HasErrorProperty = DependencyProperty.Register(nameof(HasError), typeof(bool), typeof(FloatingHintPasswordBox));

		private PasswordBox _passwordBox;

		public event RoutedEventHandler PasswordChanged;

		static FloatingHintPasswordBox()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(FloatingHintPasswordBox), new FrameworkPropertyMetadata(typeof(FloatingHintPasswordBox)));
		}

		public bool HasError
		{
			get { return (bool)GetValue(HasErrorProperty); }
			set { SetValue(HasErrorProperty, value); }
		}

		public string Password => _passwordBox?.Password ?? "";

		public bool IsPasswordNullOrEmpty => string.IsNullOrEmpty(Password);

		public void ClearContent()
		{
			_passwordBox?.Clear();
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			_passwordBox = GetTemplateChild("PART_PasswordBox") as PasswordBox;
			if (_passwordBox != null)
				_passwordBox.PasswordChanged += (sender, e) => PasswordChanged?.Invoke(this, e);
		}

		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			if (e.NewFocus == this && _passwordBox != null)
				_passwordBox.Focus();
		}
	}
}
