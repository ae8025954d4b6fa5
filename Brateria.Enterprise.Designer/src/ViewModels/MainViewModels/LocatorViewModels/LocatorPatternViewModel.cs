/*
 * Wraps one extraction Pattern so that an editor can bind to its settings. Each setter writes
 * through to the Pattern and raises a change notification. Most setters then call ValidatePattern,
 * which puts the first validation error into ErrDescription. Dictionary references in
 * SearchPattern are stored as "§§" and shown to the user as "§Name§". Background is only set from
 * outside, except that disabling the pattern clears it.
 */
using System.Windows.Media;
using System.Text.RegularExpressions;

using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;

using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public class LocatorPatternViewModel : ViewModelBase
{
	private string _errDescription;
	private SolidColorBrush _background;

	public LocatorPatternViewModel(IExtractionPattern pattern)
	{
		// The argument must be a Pattern; otherwise the as-cast leaves Pattern null and the
		// ValidatePattern call below throws.
		Pattern = pattern as Pattern;
		ValidatePattern();
	}

	public Pattern Pattern { get; set; }

	public bool Enabled
	{
		get => Pattern.Enabled;
		set
		{
			Pattern.Enabled = value;
			OnPropertyChanged("Enabled");
			ValidatePattern();

			if (!value)
			{
				// Disabling clears any highlight. Enabling does not restore it.
				Background = null;
			}
		}
	}

	public bool WholeWord
	{
		get => Pattern.WholeWord;
		set
		{
			Pattern.WholeWord = value;
			OnPropertyChanged("WholeWord");
			ValidatePattern();
		}
	}

	public bool IgnoreCase
	{
		get => Pattern.IgnoreCase;
		set
		{
			Pattern.IgnoreCase = value;
			OnPropertyChanged("IgnoreCase");
			ValidatePattern();
		}
	}

	public bool IgnoreSpaces
	{
		get => Pattern.IgnoreSpaces;
		set
		{
			Pattern.IgnoreSpaces = value;
			OnPropertyChanged("IgnoreSpaces");
			ValidatePattern();
		}
	}

	public string IgnoreChars
	{
		get => Pattern.IgnoreChars;
		set
		{
			if (Pattern.IgnoreChars == null || !Pattern.IgnoreChars.Equals(value))
			{
				Pattern.IgnoreChars = value;
				OnPropertyChanged("IgnoreChars");
				ValidatePattern();
			}
		}
	}

	public int Weight
	{
		get => Pattern.Weight;
		set
		{
			Pattern.Weight = value;
			OnPropertyChanged("Weight");
		}
	}

	public string Substitutions
	{
		get
		{
			// Each pair is formatted as "[key|value]" and the pairs are joined by single spaces,
			// e.g. ("ae","ä") and ("oe","ö") give "[ae|ä] [oe|ö]".
			return string.Join(" ", Pattern.Substitutions.Select(p => $"[{p.Key}|{p.Value}]"));
		}
		set
		{
			// The text is accepted only if the count of '[' equals both the count of '|' and the
			// count of bracketed regex matches. "[ae|ä] [oe|ö]" passes with 2, 2 and 2. On failure
			// a popup is shown and the existing substitutions stay unchanged.
			int count = value.Count(f => f == '[');
			var matches = Regex.Matches(value, "\\[[^\\[]*\\]", RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
			if (value.Count(f => f == '[') != count || value.Count(f => f == '|') != count || matches.Count != count)
			{
				MessageHandler.SendPopupError(Resources.Message_Error_InvalidSubstitution_Title, Resources.Message_Error_InvalidSubstitution);
				return;
			}

			Pattern.Substitutions.Clear();
			foreach (Match match in matches)
			{
				// For "[ae|ä]", the key is "ae", the text between '[' and '|'. The substitute is
				// "ä", the text between '|' and ']'.
				string key = match.Value.Replace("[", "").Split('|')[0];
				string substitute = match.Value.Replace("]", "").Split('|')[1];
				Pattern.Substitutions.Add(new KeyValuePair<string, string>(key, substitute));
			}
			OnPropertyChanged("Substitutions");
		}
	}

	public string Description
	{
		get => Pattern.Description;
		set
		{
			if (Pattern.Description == null || !Pattern.Description.Equals(value))
			{
				Pattern.Description = value;
				OnPropertyChanged("Description");
			}
		}
	}

	public string SearchPattern
	{
		get
		{
			// "§§" marks where the selected dictionary goes. This getter also sets ErrDescription
			// when no dictionary is selected.
			if (Pattern.SearchPattern.Contains("§§"))
			{
				if (Pattern.Dictionary is null)
				{
					ErrDescription = "Dictionary does not exist";
					return Pattern.SearchPattern;
				}
				return Pattern.SearchPattern.Replace("§§", "§" + Pattern.Dictionary.Name + "§");
			}
			return Pattern.SearchPattern;
		}
		set
		{
			if (Pattern.SearchPattern == null || !Pattern.SearchPattern.Equals(value))
			{
				// Any "§name§" typed by the user is collapsed back to the "§§" placeholder, e.g.
				// "x §Cities§" is stored as "x §§". The dictionary itself stays in
				// Pattern.Dictionary.
				Pattern.SearchPattern = Regex.Replace(value, "§[^§]+§", "§§", RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
				// If the search pattern no longer contains §, then unselect possible dictionary
				if (!Pattern.SearchPattern.Any(p => p == '§'))
				{
					Pattern.Dictionary = null;
				}
				OnPropertyChanged("SearchPattern");
				ValidatePattern();
			}
		}
	}

	public string ErrDescription
	{
		get => _errDescription;
		set
		{
			// Strip "Invalid pattern: " from the error text
			if (string.IsNullOrEmpty(value))
			{
				_errDescription = value;
			}
			else
			{
				_errDescription = value.Replace("Invalid pattern: ", "");
			}

			OnPropertyChanged("ErrDescription");
		}
	}

	public SolidColorBrush Background
	{
		get => _background;
		set
		{
			_background = value;
			OnPropertyChanged("Background");
		}
	}

	protected internal void ValidatePattern()
	{
		// Only the first error is shown. With no errors, ErrDescription is reset to null.
		var validateResults = Pattern.Validate(null);
		if (validateResults.Count > 0)
		{
			ErrDescription = validateResults[0].ErrString;
		}
		else
		{
			ErrDescription = null;
		}
	}
}
