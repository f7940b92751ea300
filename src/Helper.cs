/*
 * Static helpers for random floats in a range, radian angle constants and the angle between two
 * points, plus lookups that read typed values from string-to-string dictionaries. The typed
 * lookups return false when a key is missing; text that cannot be converted throws instead.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;

namespace ObsaRel
{
    public class Helper
    {

        /// <summary>
        /// Radian values for multiples of 45 degrees, such as DEG90 = π/2 ≈ 1.5708; DEG0 holds a
        /// full turn of 2π, which points the same way as zero.
        /// </summary>
        public static readonly double DEG0 = Math.PI * 2;
        public static readonly double DEG45 = Math.PI * 0.25;
        public static readonly double DEG90 = Math.PI * 0.5;
        public static readonly double DEG135 = Math.PI * 0.75;
        public static readonly double DEG180 = Math.PI;
        public static readonly double DEG225 = Math.PI * 1.25;
        public static readonly double DEG270 = Math.PI * 1.5;
        public static readonly double DEG315 = Math.PI * 1.75;

        // Returns a random floating point value falling between min and max.
        public static float RandomFloat(float min, float max)
        {
            // NextDouble yields a value in [0, 1), so the result lies in [min, max) and never
            // reaches max.
            float result = ScaleFloat((float)random.NextDouble(), min, max);

            return result;
        }
        public static float ScaleFloat(float val, float min, float max)
        {
            // Linearly maps a value in the range (0, 1) onto the range (min, max).
            float result = min + (val * (max - min));

            // No clamping is done, so for val 0.25, min 10 and max 20 the result is 12.5, and a
            // val outside (0, 1) gives a result outside the range.
            return result;
        }


        // Get typed values from a datum dictionary.
        public static bool GetBoolFromDatum(Enum key,
            Dictionary<string, string> dict, out bool value)
        {
            // The enum overloads use the member's name as the dictionary key.
            return GetBoolFromDatum(key.ToString(), dict, out value);
        }
        public static bool GetStringFromDatum(Enum key,
            Dictionary<string, string> dict, out string value)
        {
            return GetStringFromDatum(key.ToString(), dict, out value);
        }
        public static bool GetIntFromDatum(Enum key,
            Dictionary<string, string> dict, out int value)
        {
            return GetIntFromDatum(key.ToString(), dict, out value);
        }
        public static bool GetFloatFromDatum(Enum key, Dictionary<string, string> dict,
            out float value, float min = float.MinValue, float max = float.MaxValue)
        {
            return GetFloatFromDatum(key.ToString(), dict, out value, min, max);
        }
        public static bool GetStringFromDatum(string key,
            Dictionary<string, string> dict, out string value)
        {
            // A missing key leaves value null and returns false.
            value = null;

            if (!dict.ContainsKey(key))
                return false;

            value = dict[key];

            return true;
        }
        public static bool GetBoolFromDatum(string key,
            Dictionary<string, string> dict, out bool value)
        {
            value = default;

            if (!dict.ContainsKey(key))
                return false;

            // Trimming lets padded text like " True " parse; bool.Parse ignores case but throws on
            // any other text.
            value = bool.Parse(dict[key].Trim());

            return true;
        }
        public static bool GetIntFromDatum(string key,
            Dictionary<string, string> dict, out int value)
        {
            value = default;

            if (!dict.ContainsKey(key))
                return false;

            // int.Parse throws on text that is not a whole number or that overflows Int32.
            value = int.Parse(dict[key]);

            return true;
        }

        public static bool GetFloatFromDatum(string key, Dictionary<string, string> dict, 
            out float value, float min = float.MinValue, float max = float.MaxValue)
        {
            value = default;

            if (!dict.ContainsKey(key))
                return false;

            value = float.Parse(dict[key]);

            // An out-of-range number still stays in value: with max 5, the text "5.5" leaves value
            // at 5.5 and returns false.
            if (value < min || value > max)
                return false;

            return true;
        }

        public static bool GetEnumFromDatum<T>(string key,
            Dictionary<string, string> dict, out T value) where T : Enum
        {
            value = default;

            if (!dict.ContainsKey(key))
                return false;

            // Iterate thru the possible enum names.
            string[] names = Enum.GetNames(typeof(T));
            foreach(string name in names)
            {
                // If the names match, return that enum.
                if (name == dict[key])
                {
                    // The comparison is exact and case-sensitive, so numeric text like "1" or
                    // "red" for Red does not match; a missing key returns false, but a present key
                    // with no matching name throws.
                    value = (T)Enum.Parse(typeof(T), name);
                    return true;
                }
            }

            // If we didn't find a matching enum, throw an exception.
            throw new ArgumentException("Error: " + dict[key]
                + " is not a valid enumeration value.");
        }


        public static float AngleBetween(Vector2 from, Vector2 to)
        {
            Vector2 delta = to - from;
            // Atan2 gives a result in (-π, π]: from (0,0) to (-1,0) gives π, and to (0,-1) gives
            // -π/2, not DEG270.
            float a = (float)Math.Atan2(delta.Y, delta.X);
            return a;
        }

        /// <summary>
        /// RandomFloat draws from this single shared generator.
        /// </summary>
        public static Random random = new Random();
    }
}
