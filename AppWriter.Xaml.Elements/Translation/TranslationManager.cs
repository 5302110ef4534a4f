using System;
using System.Globalization;
using System.Resources;
using System.Threading;

namespace AppWriter.Xaml.Elements.Translation
{
	public interface ITranslationProvider
	{
		string Translate(string key);
	}

	/// <summary>
	/// Looks a key up in a resx ResourceManager for the current UI culture.
	/// </summary>
	public class ResxTranslationProvider : ITranslationProvider
	{
		private readonly ResourceManager _resourceManager;

		public ResxTranslationProvider(ResourceManager resourceManager)
		{
			_resourceManager = resourceManager;
		}

		public string Translate(string key)
		{
			return _resourceManager.GetString(key);
		}
	}

	/// <summary>
	/// The culture of the user interface. Setting CurrentCulture makes it the UI culture of every
	/// thread that has not chosen its own, so resx look-ups on the window threads follow it, and
	/// raises CultureChanged on the setting thread.
	/// </summary>
	public class TranslationManager
	{
		private static CultureInfo _currentCulture;

		public static TranslationManager Current { get; } = new TranslationManager();

		public static CultureInfo CurrentCulture
		{
			get { return _currentCulture ?? CultureInfo.CurrentUICulture; }
			set
			{
				_currentCulture = value;
				CultureInfo.DefaultThreadCurrentUICulture = value;
				Thread.CurrentThread.CurrentUICulture = value;
				Current.CultureChanged?.Invoke(Current, EventArgs.Empty);
			}
		}

		public ITranslationProvider TranslationProvider { get; set; }

		public event EventHandler CultureChanged;

		/// <summary>
		/// The text for the key, or null when there is no provider or no such key.
		/// </summary>
		public string Translate(string key)
		{
			return TranslationProvider?.Translate(key);
		}
	}
}
