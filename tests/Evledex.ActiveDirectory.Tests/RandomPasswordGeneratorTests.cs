/*
 * Checks the password generator against fixed character sets: its default output, how it clamps
 * length, how it restricts output to one set, and whether it prevents a character from repeating
 * next to itself. Each SecureString is read back with ReadString, and every character is matched
 * against the constants below.
 */
using System.Linq;
using Xunit;
using Options = Evledex.ActiveDirectory.RandomPasswordGenerator.PasswordCharacterOptions;

namespace Evledex.ActiveDirectory.Tests
{
    public class RandomPasswordGeneratorTests
    {
        /// <summary>
        /// These are the expected pools; any generated character outside their union fails a test,
        /// so they must match the generator's own sets.
        /// </summary>
        private const string Letters = "abcdefghjkmnpqrstwxyzABCDEFGHJKMNPQRSTWXYZ";
        private const string Digits = "23456789";
        private const string Specials = "!@#$%&*-=+{}?";

        private static bool HasConsecutiveRepeat(string text)
        {
            // Compares each character with the one before it, starting at index 1; for "a2b2" no
            // pair matches, while for "a22b" index 2 does.
            return Enumerable.Range(1, text.Length - 1).Any(i => text[i] == text[i - 1]);
        }

        [Fact]
        public void DefaultPasswordIsLongComplexAndWithoutRepeats()
        {
            var secure = ADDataAccess.RandomPasswordGenerator.Generate();
            var password = secure.ReadString();

            // The generator returns its SecureString already made read-only.
            Assert.True(secure.IsReadOnly());
            Assert.Equal(24, password.Length);
            Assert.All(password, c => Assert.Contains(c, Letters + Digits + Specials));
            Assert.Contains(password, c => Letters.Contains(c));
            Assert.Contains(password, c => Digits.Contains(c));
            Assert.Contains(password, c => Specials.Contains(c));
            Assert.False(HasConsecutiveRepeat(password));
        }

        [Fact]
        public void LengthIsClampedAndCharacterSetIsHonoured()
        {
            var generator = new RandomPasswordGenerator();

            // Requests below 7 are raised to 7 and requests above 104 are lowered to 104; 30 lies
            // inside that range and is kept.
            Assert.Equal(7, generator.Generate(3).ReadString().Length);
            Assert.Equal(104, generator.Generate(500).ReadString().Length);
            Assert.Equal(30, generator.Generate(30).ReadString().Length);

            for (int i = 0; i < 20; i++)
            {
                var alpha = generator.Generate(40, Options.Alpha).ReadString();
                Assert.All(alpha, c => Assert.Contains(c, Letters));

                var numeric = generator.Generate(40, Options.Numeric).ReadString();
                Assert.All(numeric, c => Assert.Contains(c, Digits));

                // Without a length, the default of 24 applies, and each set named by the option
                // must appear at least once.
                var alphaNumeric = generator.Generate(Options.AlphaNumeric).ReadString();
                Assert.Equal(24, alphaNumeric.Length);
                Assert.All(alphaNumeric, c => Assert.Contains(c, Letters + Digits));
                Assert.Contains(alphaNumeric, c => Letters.Contains(c));
                Assert.Contains(alphaNumeric, c => Digits.Contains(c));
            }
        }

        [Fact]
        public void NoConsecutiveRepeatsOnlyWhenAsked()
        {
            var generator = new RandomPasswordGenerator();

            // Eight digits and 104 characters: a repeat is all but certain unless it is prevented.
            for (int i = 0; i < 50; i++)
            {
                Assert.False(HasConsecutiveRepeat(generator.Generate(104, Options.Numeric).ReadString()));
            }

            // Select is lazy, so Assert.Contains stops generating once one of up to five 104-digit
            // passwords shows a repeat; this proves that passing false turns prevention off.
            var allowed = Enumerable.Range(0, 5).Select(_ => generator.GeneratePassword(104, Options.Numeric, false).ReadString());
            Assert.Contains(allowed, HasConsecutiveRepeat);
        }
    }
}
