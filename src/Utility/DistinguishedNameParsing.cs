/*
 * Splits a distinguished-name string into key/value pairs by scanning it once, and lets callers
 * pick out every CN value in the order it appears.
 */
namespace Shared.Utility;

using System.Collections.Generic;
using System.Linq;

public static class DistinguishedNameParsing
{
	/// <summary>
	/// Keys are compared exactly, so only pairs whose key is the upper-case text "CN" are kept.
	/// </summary>
	public static List<string> GetCns(string dn)
	{
		return ParseDistinguishedName(dn)
			.Where(pair => pair.Key == "CN")
			.Select(pair => pair.Value)
			.ToList();
	}
	/// <summary>
	/// Empty or null input gives an empty list; any other input gives at least one pair, with an
	/// empty key if no '=' was seen.
	/// </summary>
	public static List<KeyValuePair<string, string>> ParseDistinguishedName(string input)
	{
		if (string.IsNullOrEmpty(input))
		{
			return new List<KeyValuePair<string, string>>();
		}
		var current = 0;
		var key = "";
		var mark = 0;
		var result = new List<KeyValuePair<string, string>>();
		while (current < input.Length)
		{
			var c = input[current++];
			switch (c)
			{
				// The backslash and the character after it stay in the extracted text; skipping
				// only stops that character from acting as '=' or ','.
				case '\\':
					// skip escaped character
					current++;
					break;
				case '=':
					{
						// For "CN=a,OU=b": '=' gives current 3 and mark 0, so the key is "CN"
						// (length 2); ',' gives current 5 and mark 3, so the value is "a".
						var length = current - mark - 1;
						key = input.Substring(mark, length);
						mark = current;
						break;
					}
				case ',':
					{
						var length = current - mark - 1;
						var value = input.Substring(mark, length);
						result.Add(new KeyValuePair<string, string>(key, value));
						mark = current;
						break;
					}
			}
		}
		// The text after the last separator has no closing ',', so it is added here with the most
		// recent key.
		var lastFoundValue = input.Substring(mark);
		result.Add(new KeyValuePair<string, string>(key, lastFoundValue));
		return result;
	}
}
