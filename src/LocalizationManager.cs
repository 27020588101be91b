/*
 * Loads translation tables from per-language folders under streaming assets, picks a current
 * language and serves translations by key. Initialize reads each enabled language's JSON config
 * and its CSV files into a dictionary keyed by the lowercased language code, then selects the
 * language saved in a settings file, or en-US if that fails. SetLanguage swaps the current table,
 * applies the hyphen setting to every SuperTextMesh and raises the early then late refresh events
 * that text components listen to. The CSV helpers turn text into a column-by-row grid of strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class LocalizationManager : MonoBehaviour
{
	private Dictionary<string, Language> _languagesDictionary = new Dictionary<string, Language>();
	[Serializable]
	public class LanguageConfig
	{
		public string name;
		public string localizedName;
		public string languageCode;
		public bool isRTL;
		public bool useHyphens;
		/// <summary>
		/// Used as the first grid index, which SplitCsvGrid fills with one field per position in a
		/// line, so this picks the column that holds keys.
		/// </summary>
		public int keyRowIndex;
		public int translationRowIndex;
		public bool isEnabled=true;
	}

	public class Language
	{
		public LanguageConfig languageConfig;
		public Dictionary<string, string> translationsDictionary = new Dictionary<string, string>();
	}

	public Language currentLanguage { get; private set; }
	public bool isInitialized { get; private set; }

	public UnityEvent onLocalizationRefreshEarly;
	public UnityEvent onLocalizationRefreshLate;

	public void Initialize()
	{
		if (isInitialized)
		{
			return;
		}
		string[] languagesPath = Directory.GetDirectories(Path.Combine(Application.streamingAssetsPath, "Localization"));

		foreach (string languagePath in languagesPath)
		{
			string languageConfigPath = Path.Combine(languagePath, "LanguageConfig.txt");

			if (File.Exists(languageConfigPath))
			{
				LanguageConfig languageConfig =
					JsonConvert.DeserializeObject<LanguageConfig>(File.ReadAllText(languageConfigPath));

				if (languageConfig.isEnabled==true)
				{
					Language language = new Language();
					language.languageConfig = languageConfig;
					// Add throws if two enabled folders share a language code in any letter case.
					_languagesDictionary.Add(languageConfig.languageCode.ToLower(),language);

					string[] translationFilesPaths = Directory.GetFiles(languagePath);
					foreach (string translationFilesPath in translationFilesPaths)
					{
						if (translationFilesPath.EndsWith(".csv"))
						{
							string[,] grid = SplitCsvGrid(File.ReadAllText(translationFilesPath));
							// Starts at row 1 to skip the header; the grid has one padding row, so
							// GetUpperBound(1) equals the line count and every line after the
							// first is read.
							for (int i = 1; i < grid.GetUpperBound(1); i++)
							{
								string key = grid[languageConfig.keyRowIndex, i];
								string translation = grid[languageConfig.translationRowIndex, i];

								// A blank line, such as the one a closing newline leaves, has no key.
								if (string.IsNullOrEmpty(key))
								{
									continue;
								}

								// Add throws on a key repeated in any CSV file of the same
								// language.
								language.translationsDictionary.Add(key, translation);
							}
						}
					}
				}
			}

			
		}
		
		// Any failure reading or parsing the saved settings, including a missing file, falls back
		// to en-US.
		string localAppDataFolder = Directory.GetParent(Application.persistentDataPath).FullName;
		string outcoreFolder = Path.Combine(localAppDataFolder, "Outcore");
		string helpFile = Path.Combine(outcoreFolder, "help.me");

		try
		{
			OutcoreSettings helpMeSettings = JsonConvert.DeserializeObject<OutcoreSettings>(File.ReadAllText(helpFile));
		
			SetLanguage(helpMeSettings.languageCode);
		}
		catch (Exception e)
		{
			Debug.LogError(e.Message);
			
			SetLanguage("en-US");
		}
		
		isInitialized = true;
	}

	public Language GetLanguageByCode(string languageCode)
	{
		return _languagesDictionary[languageCode.ToLower()];
	}

	public string GetTranslation(string key)
	{
		Dictionary<string,string> loadedTranslations = currentLanguage.translationsDictionary;
		if (loadedTranslations.ContainsKey(key))
		{
			var translation = loadedTranslations[key];

			if (string.IsNullOrEmpty(translation))
			{
				Debug.Log("Missing translation for key: " + key);
				// An empty cell falls back to the en-us table, which must hold the key.
				return _languagesDictionary["en-us"].translationsDictionary[key];
			}

			return translation;
		}

		throw new Exception("Missing key: " + key);
	}

	public void SetLanguage(string languageCode)
	{
		// Unknown codes fall back to en-US, so that language must be loaded.
		if (!_languagesDictionary.ContainsKey(languageCode.ToLower()))
		{
			languageCode = "en-US";
		}
		currentLanguage = _languagesDictionary[languageCode.ToLower()];
		
		// apply the hyphenation setting to all super text meshes
		foreach (SuperTextMesh superTextMesh in FindObjectsOfType<SuperTextMesh>(true))
		{
			superTextMesh.insertHyphens = currentLanguage.languageConfig.useHyphens;
		}

		// Early listeners run before late ones; LocalizeText uses the late event.
		onLocalizationRefreshEarly.Invoke();
		onLocalizationRefreshLate.Invoke();
	}
	
	
	public static void DebugOutputGrid(string[,] grid)
	{
		string textOutput = "";
		// Stopping one short of each upper bound skips exactly the padding row and column that
		// SplitCsvGrid adds.
		for (int y = 0; y < grid.GetUpperBound(1); y++)
		{
			for (int x = 0; x < grid.GetUpperBound(0); x++)
			{
				textOutput += grid[x, y];
				textOutput += "|";
			}

			textOutput += "\n";
		}
		
		Debug.Log(textOutput);
	}

	public static string[,] SplitCsvGrid(string csvText)
	{
		// Splits only on the newline, so a quoted cell cannot span lines; a trailing carriage
		// return is left to SplitCsvLine, whose unquoted pattern excludes it.
		string[] lines = csvText.Split("\n"[0]);

		// finds the max width of row
		int width = 0;
		for (int i = 0; i < lines.Length; i++)
		{
			string[] row = SplitCsvLine(lines[i]);
			width = Mathf.Max(width, row.Length);
		}

		// creates new 2D string grid to output to
		string[,] outputGrid = new string[width + 1, lines.Length + 1];
		for (int y = 0; y < lines.Length; y++)
		{
			string[] row = SplitCsvLine(lines[y]);
			for (int x = 0; x < row.Length; x++)
			{
				outputGrid[x, y] = row[x];

				// This line was added to replace "" with "
				outputGrid[x, y] = outputGrid[x, y].Replace("\"\"", "\"");
			}
		}

		return outputGrid;
	}

	public static string[] SplitCsvLine(string line)
	{
		// Each match gives one field from the named group x: an empty field before a comma, a
		// quoted field without its outer quotes, or an unquoted run. For example greeting,"Hi,
		// ""you""" gives greeting and Hi, ""you"", which SplitCsvGrid turns into Hi, "you".
		return (from System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(line,
			@"(((?<x>(?=[,\r\n]+))|""(?<x>([^""]|"""")+)""|(?<x>[^,\r\n]+)),?)",
			System.Text.RegularExpressions.RegexOptions.ExplicitCapture)
			select m.Groups[1].Value).ToArray();
	}

}
