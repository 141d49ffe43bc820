/*
 * Ranks candidate words by how close they are to a typed word. LevenshteinDistance.Compute counts
 * the fewest single-character insertions, deletions and substitutions between two strings,
 * optionally after lowercasing them and removing spaces. GetSuggestedWord returns the one
 * candidate with the best ratio-based score. GetSuggestedWords gives each candidate its distance
 * plus a penalty tier, chosen from its category name, leading-word and whole-word matches, and
 * returns the lowest scores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using fenravio.Models.Remote;
using Microsoft.AppCenter.Crashes;

namespace fenravio
{
	internal static class LevenshteinDistance 
	{
		public static int Compute (string stringToCompare, string compareWith, bool ignoreUppercase = false, bool ignoreSpacing = false) 
		{
            
			if(ignoreUppercase)
			{
				stringToCompare = stringToCompare.ToLower();
				compareWith = compareWith.ToLower();
			}

			if (ignoreSpacing)
			{
				stringToCompare = stringToCompare.Replace(" ", string.Empty);
				compareWith = compareWith.Replace(" ", string.Empty);
            }

            // The matrix is sized after normalising, so with the flags set the lengths are those
            // of the lowercased, space-free strings.
            var costs = new int[stringToCompare.Length + 1, compareWith.Length + 1];

			if (stringToCompare.Length == 0) 
			{
				return compareWith.Length;
			}

			if (compareWith.Length == 0) 
			{
				return stringToCompare.Length;
			}

			// The first column and the first row hold the cost of deleting or inserting every
			// character, costs[i,0] = i and costs[0,j] = j; the assignment sits in the loop
			// header, so the bodies stay empty.
			for (var i = 0; i <= stringToCompare.Length; costs[i, 0] = i++)
			{ }

			for (var j = 0; j <= compareWith.Length; costs[0, j] = j++)
			{ }

			for (var i = 1; i <= stringToCompare.Length; i++) 
			{
				for (var j = 1; j <= compareWith.Length; j++) 
				{
					var cost = compareWith[j - 1] == stringToCompare[i - 1] ? 0 : 1;
					// Each cell takes the cheapest of a deletion, an insertion, or a keep or
					// substitution. For "cat" against "cut", only the middle letters differ, so
					// the result is 1.
					costs[i, j] = Math.Min(Math.Min(costs[i - 1, j] + 1, costs[i, j - 1] + 1), costs[i - 1, j - 1] + cost);
				}
			}

			return costs[stringToCompare.Length, compareWith.Length];
		}
	}

    /// <summary>
    /// used to get suggested data
    /// </summary>
    internal static class SearchComputation
    {
        public static String GetSuggestedWord(String inputWord, List<string> wordList)
        {
            // Starts high so that the first candidate scoring lower replaces the input; with an
            // empty wordList the input itself is returned.
            float suggestedLevenshteinDistance = Int16.MaxValue;
            String suggestedWord = inputWord;
            foreach (string currentWord in wordList)
            {
                float currentLevenshteinDistance = LevenshteinDistance.Compute(inputWord, currentWord,true,true);
                if (currentLevenshteinDistance == 0)
                {
                    return currentWord;
                }

                int inputWordSize = inputWord.Replace(" ", string.Empty).Length;

                // This is the ratio of the longer length to the shorter; for example, "shoe" (4)
                // against "shoes" (5) gives 1.25.
                float wordSizeWeight = (float)Math.Max(inputWordSize, currentWord.Length) / (float)Math.Min(inputWordSize, currentWord.Length);

                // Dividing the larger of the distance and the length ratio by the smaller scores
                // best when the two are close. For "shoe" against "shoes", distance 1 and ratio
                // 1.25 give 1.25.
                float weightedDistance = Math.Max(currentLevenshteinDistance, wordSizeWeight) / Math.Min(currentLevenshteinDistance, wordSizeWeight);


                if (suggestedLevenshteinDistance > weightedDistance)
                {
                    suggestedLevenshteinDistance = weightedDistance;
                    suggestedWord = currentWord;
                }
            }

            return suggestedWord;
        }
        public static List<KeyValuePair<string, float>> GetSuggestedWords(String inputWord, List<string> wordList, int count = 1)
        {

            Dictionary<string, float> dict = new Dictionary<string, float>();

            foreach (string currentWord in wordList)
            {

                float currentLevenshteinDistance = LevenshteinDistance.Compute(inputWord, currentWord,true,true);
                // An exact match after normalising keeps score 0; adding the same word a second
                // time throws, and that error is only logged.
                if (currentLevenshteinDistance == 0)
                {
                    try
                    {
                        dict.Add(currentWord, currentLevenshteinDistance);
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);
                    }
                    continue;
                }

                try
                {
                    // Tests for the escaped, lowercased input as a whole word inside the
                    // candidate; the Match call below repeats the test to get its position.
                    bool isMatch = System.Text.RegularExpressions.Regex.IsMatch(
                    currentWord.ToLower(), string.Format(@"\b{0}\b", System.Text.RegularExpressions.Regex.Escape(inputWord.ToLower())));

                    System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
                    currentWord.ToLower(), string.Format(@"\b{0}\b", System.Text.RegularExpressions.Regex.Escape(inputWord.ToLower())));


                    // Any exception from the product or category lookup lands in the catch below,
                    // and the word is then left out of the results.
                    Common.Objects.Product product = ProductModel.ProductItem(currentWord);


                    var categoryEntry = CategoryModel.CategoryDictionary?.Where(x => x.Key == product.RealCategoryID).First();

                    // From lowest score up, the tiers are: the category name contains the input
                    // (distance only), a whole word at the very start (+100), a whole word
                    // elsewhere (+500), and anything else (+1000). For example, distance 3 with
                    // the input starting the candidate scores 103.
                    if (ProductModel.ContainsString(categoryEntry.Value.Value.Name.ToLower(), inputWord, StringComparison.OrdinalIgnoreCase))
                    {
                        dict.Add(currentWord, currentLevenshteinDistance);
                    }
                    else
                    if (match.Success && match.Index == 0)
                    {
                        dict.Add(currentWord, currentLevenshteinDistance + 100);
                    }
                    else
                    if (isMatch)
                    {
                        if (!dict.ContainsKey(currentWord))
                        {
                            dict.Add(currentWord, currentLevenshteinDistance + 500);
                        }
                    }
                    else
                    {
                        if (!dict.ContainsKey(currentWord))
                        {
                            dict.Add(currentWord, currentLevenshteinDistance + 1000);
                        }
                    }

                }
                catch (Exception dd)
                {
                    Crashes.TrackError(dd);
                }

            }

            // Ascending order puts the best matches first; Take returns fewer entries when the
            // dictionary holds fewer than count.
            return dict.OrderBy(Entry => Entry.Value).Take(count).ToList();

        }
    }
}
