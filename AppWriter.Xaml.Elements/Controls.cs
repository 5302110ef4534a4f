using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AppWriter.Xaml.Elements.Translation;

namespace AppWriter.Xaml.Elements
{
	public enum ContextMenuItemIconStates
	{
		Default,
		Checked
	}

	/// <summary>
	/// A control whose checked state only the code sets; a click does not toggle it.
	/// </summary>
	public abstract class CheckableControl : Control
	{
		public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(nameof(IsChecked), typeof(bool), typeof(CheckableControl));

		public bool IsChecked
		{
			get { return (bool)GetValue(IsCheckedProperty); }
			set { SetValue(IsCheckedProperty, value); }
		}
	}

	/// <summary>
	/// A toolbar button. While disabled it shows DisabledToolTip.
	/// </summary>
	public class ToolbarButton : CheckableControl
	{
		public static readonly DependencyProperty DisabledToolTipProperty = DependencyProperty.Register(nameof(DisabledToolTip), typeof(string), typeof(ToolbarButton));

		static ToolbarButton()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(ToolbarButton), new FrameworkPropertyMetadata(typeof(ToolbarButton)));
		}

		public string DisabledToolTip
		{
			get { return (string)GetValue(DisabledToolTipProperty); }
			set { SetValue(DisabledToolTipProperty, value); }
		}
	}

	/// <summary>
	/// The toolbar button that shows the flag of the current language.
	/// </summary>
	public class LanguageButton : CheckableControl
	{
		public static readonly DependencyProperty LanguageButtonFlagSourceProperty = DependencyProperty.Register(nameof(LanguageButtonFlagSource), typeof(Viewbox), typeof(LanguageButton));

		static LanguageButton()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(LanguageButton), new FrameworkPropertyMetadata(typeof(LanguageButton)));
		}

		public Viewbox LanguageButtonFlagSource
		{
			get { return (Viewbox)GetValue(LanguageButtonFlagSourceProperty); }
			set { SetValue(LanguageButtonFlagSourceProperty, value); }
		}
	}

	/// <summary>
	/// One of a row of choice buttons in a context menu.
	/// </summary>
	public class ContextMenuButton : CheckableControl
	{
		static ContextMenuButton()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(ContextMenuButton), new FrameworkPropertyMetadata(typeof(ContextMenuButton)));
		}
	}

	/// <summary>
	/// A step indicator of a wizard; checked for the steps reached.
	/// </summary>
	public class TransitionButton : CheckableControl
	{
		static TransitionButton()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(TransitionButton), new FrameworkPropertyMetadata(typeof(TransitionButton)));
		}
	}

	public class ContextMenuButtonLabel : Label
	{
	}

	public class AppWriterComboBox : ComboBox
	{
	}

	/// <summary>
	/// A button that shows IconSource (for example a Viewbox) as its face.
	/// </summary>
	public class ImageButton : Button
	{
		public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(nameof(IconSource), typeof(object), typeof(ImageButton));

		static ImageButton()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageButton), new FrameworkPropertyMetadata(typeof(ImageButton)));
		}

		public object IconSource
		{
			get { return GetValue(IconSourceProperty); }
			set { SetValue(IconSourceProperty, value); }
		}
	}

	/// <summary>
	/// A slider with a text beside it (the value as the code formats it).
	/// </summary>
	public class SliderControl : Slider
	{
		public static readonly DependencyProperty SliderTextProperty = DependencyProperty.Register(nameof(SliderText), typeof(string), typeof(SliderControl));

		static SliderControl()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(SliderControl), new FrameworkPropertyMetadata(typeof(SliderControl)));
		}

		public string SliderText
		{
			get { return (string)GetValue(SliderTextProperty); }
			set { SetValue(SliderTextProperty, value); }
		}
	}

	/// <summary>
	/// A thin line between groups of buttons.
	/// </summary>
	public class Separator : Control
	{
		static Separator()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(Separator), new FrameworkPropertyMetadata(typeof(Separator)));
		}
	}

	/// <summary>
	/// A line that opens a section of a context menu.
	/// </summary>
	public class TextSeparator : Control
	{
		static TextSeparator()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(TextSeparator), new FrameworkPropertyMetadata(typeof(TextSeparator)));
		}
	}

	/// <summary>
	/// An icon drawn with VectorImageBrush. The icons themselves are not part of the sources; a
	/// placeholder shape stands in for them.
	/// </summary>
	public class VectorImage : Control
	{
		public static readonly DependencyProperty VectorImageBrushProperty = DependencyProperty.Register(nameof(VectorImageBrush), typeof(Brush), typeof(VectorImage), new PropertyMetadata(Brushes.Black));

		static VectorImage()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(VectorImage), new FrameworkPropertyMetadata(typeof(VectorImage)));
		}

		public Brush VectorImageBrush
		{
			get { return (Brush)GetValue(VectorImageBrushProperty); }
			set { SetValue(VectorImageBrushProperty, value); }
		}
	}

	/// <summary>
	/// The busy indicator. The animation is not part of the sources; a placeholder shape stands in.
	/// </summary>
	public class GifImage : Control
	{
		static GifImage()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(GifImage), new FrameworkPropertyMetadata(typeof(GifImage)));
		}
	}

	/// <summary>
	/// A context menu entry with a check mark for IconState Checked. An entry with no
	/// MenuItemContent whose Tag is a culture name (the language menu) shows that language's name:
	/// the translation of the tag with '-' turned into '_', looked up each time it is shown, so
	/// it follows the culture.
	/// </summary>
	public class ContextMenuItem : Control
	{
		public static readonly DependencyProperty MenuItemContentProperty = DependencyProperty.Register(nameof(MenuItemContent), typeof(object), typeof(ContextMenuItem));
		public static readonly DependencyProperty IconStateProperty = DependencyProperty.Register(nameof(IconState), typeof(ContextMenuItemIconStates), typeof(ContextMenuItem));

		private bool _contentFromTag;

		static ContextMenuItem()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(ContextMenuItem), new FrameworkPropertyMetadata(typeof(ContextMenuItem)));
		}

		public ContextMenuItem()
		{
			IsVisibleChanged += (sender, e) =>
			{
				if ((bool)e.NewValue && Tag is string tag && (MenuItemContent == null || _contentFromTag))
				{
					MenuItemContent = TranslationManager.Current.Translate(tag.Replace("-", "_")) ?? tag;
					_contentFromTag = true;
				}
			};
		}

		public object MenuItemContent
		{
			get { return GetValue(MenuItemContentProperty); }
			set { SetValue(MenuItemContentProperty, value); }
		}

		public ContextMenuItemIconStates IconState
		{
			get { return (ContextMenuItemIconStates)GetValue(IconStateProperty); }
			set { SetValue(IconStateProperty, value); }
		}
	}
}
