/*
 * Produces random passwords as read-only SecureString values drawn from fixed character sets. The
 * Generate overloads supply a default length of 24, the letter-digit-symbol set and a no-repeat
 * rule, then call GeneratePassword. That method clamps the length and draws each character through
 * GetRandomIndex from a shared cryptographic generator. It rebuilds the whole candidate until
 * VerifyPasswordComplexity accepts it or the attempt limit is reached. The static constructor
 * builds the option-to-characters lookup once, before first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;

namespace Evledex.ActiveDirectory
{
    public class RandomPasswordGenerator
    {

        public enum PasswordCharacterOptions
        {
            Alpha = 1,
            Numeric = 2,
            AlphaNumeric = 3,
            AlphaNumericSpecial = 4
        }

        private static readonly int DEFAULT_PASSWORD_LENGTH = 24;
        private static readonly string PASSWORD_CHARS_Alpha = "abcdefghjkmnpqrstwxyzABCDEFGHJKMNPQRSTWXYZ";
        private static readonly string PASSWORD_CHARS_NUMERIC = "23456789";
        private static readonly string PASSWORD_CHARS_SPECIAL = "!@#$%&*-=+{}?";
        /// <summary>
        /// Requested lengths are clamped, not rejected: 3 becomes 7 and 500 becomes 104.
        /// </summary>
        private static readonly int minPasswordLength = 7;
        private static readonly int maxPasswordLength = 104;

        private static readonly Dictionary<PasswordCharacterOptions, string> PasswordCharacters;

        private static readonly RandomNumberGenerator SecureRandom = RandomNumberGenerator.Create();

        #region Constructors.

        static RandomPasswordGenerator()
        {
            PasswordCharacters = new Dictionary<PasswordCharacterOptions, string>();

            PasswordCharacters.Add(PasswordCharacterOptions.Alpha, PASSWORD_CHARS_Alpha);
            PasswordCharacters.Add(PasswordCharacterOptions.Numeric, PASSWORD_CHARS_NUMERIC);
            // The combined sets are concatenations, giving lengths of 42 letters, 8 digits, 50
            // alphanumerics and 63 with symbols; these are the ranges passed to GetRandomIndex.
            PasswordCharacters.Add(PasswordCharacterOptions.AlphaNumeric, PASSWORD_CHARS_Alpha + PASSWORD_CHARS_NUMERIC);
            PasswordCharacters.Add(PasswordCharacterOptions.AlphaNumericSpecial, PASSWORD_CHARS_Alpha + PASSWORD_CHARS_NUMERIC + PASSWORD_CHARS_SPECIAL);
        }

        #endregion

        #region Instance methods.

        public SecureString Generate()
        {
            return Generate(DEFAULT_PASSWORD_LENGTH, PasswordCharacterOptions.AlphaNumericSpecial);
        }

        public SecureString Generate(PasswordCharacterOptions passwordCharacterOptions)
        {
            return Generate(DEFAULT_PASSWORD_LENGTH, passwordCharacterOptions);
        }

        public SecureString Generate(int passwordLength)
        {
            return Generate(passwordLength, PasswordCharacterOptions.AlphaNumericSpecial);
        }

        public SecureString Generate(int passwordLength, PasswordCharacterOptions passwordCharacterOptions)
        {
            return GeneratePassword(passwordLength, passwordCharacterOptions, true);
        }

        public SecureString GeneratePassword(int passwordLength, PasswordCharacterOptions passwordCharacterOptions, bool noConsecutive)
        {
            if (passwordLength < minPasswordLength)
                passwordLength = minPasswordLength;

            if (passwordLength > maxPasswordLength)
                passwordLength = maxPasswordLength;

            char[] password = null;
            // char.MaxValue is in no set, so the first draw is never rejected as a repeat;
            // lastChar is not reset between attempts.
            char nextChar = char.MaxValue, lastChar = char.MaxValue;
            int tryCount = 0;

            // The whole candidate is rebuilt whenever the complexity check fails; tryCount
            // advances only on failure, so there are at most 101 attempts, after which the last
            // candidate is returned whether or not it passed.
            do
            {
                password = new char[passwordLength];

                for (int i = 0; i < passwordLength; i++)
                {
                    // With noConsecutive set, a draw equal to the previous character is redrawn,
                    // so no two adjacent characters match.
                    do
                    {
                        // An option value outside the four defined ones throws
                        // KeyNotFoundException from the dictionary lookup.
                        int next = GetRandomIndex(PasswordCharacters[passwordCharacterOptions].Length);
                        nextChar = PasswordCharacters[passwordCharacterOptions][next];
                    }
                    while (noConsecutive && lastChar == nextChar);

                    lastChar = nextChar;

                    password[i] = nextChar;
                }
            }
            while (!VerifyPasswordComplexity(password, passwordCharacterOptions) && tryCount++ < 100);


            SecureString securePassword = new SecureString();

            foreach (char c in password)
                securePassword.AppendChar(c);

            securePassword.MakeReadOnly();

            password = null;

            return securePassword;
        }

        #endregion

        #region Private helpers.
        private static int GetRandomIndex(int maxExclusive)
        {
            // Rejection sampling keeps the modulo uniform: limit is the largest multiple of
            // maxExclusive not above 2^32, so for 63 it is 4294967292 and the four highest 32-bit
            // values are redrawn; ulong is needed because 2^32 does not fit in uint.
            ulong range = 4294967296UL;
            ulong limit = range - (range % (ulong)maxExclusive);
            byte[] buffer = new byte[4];
            ulong value;

            do
            {
                // The lock serializes use of the single static generator across threads.
                lock (SecureRandom)
                    SecureRandom.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            }
            while (value >= limit);

            return (int)(value % (ulong)maxExclusive);
        }

        /// <summary>
        /// Alpha and Numeric always pass; AlphaNumeric needs at least one letter of either case and
        /// one digit; AlphaNumericSpecial also needs a symbol.
        /// </summary>
        private bool VerifyPasswordComplexity(char[] passwordCharacters, PasswordCharacterOptions passwordCharacterOptions)
        {
            bool complexityMetExpectation = true;

            // Check for character case and number if chosen options include Alpha, Numeric, or both!
            if (passwordCharacterOptions == PasswordCharacterOptions.AlphaNumeric || passwordCharacterOptions == PasswordCharacterOptions.AlphaNumericSpecial)
            {
                if (!passwordCharacters.Any(x => PASSWORD_CHARS_Alpha.Any(y => y == x)))
                    complexityMetExpectation = false;

                if (!passwordCharacters.Any(x => PASSWORD_CHARS_NUMERIC.Any(y => y == x)))
                    complexityMetExpectation = false;
            }

            if (passwordCharacterOptions == PasswordCharacterOptions.AlphaNumericSpecial)
            {
                if (!passwordCharacters.Any(x => PASSWORD_CHARS_SPECIAL.Any(y => y == x)))
                    complexityMetExpectation = false;
            }

            return complexityMetExpectation;
        }
        #endregion

    }
}
