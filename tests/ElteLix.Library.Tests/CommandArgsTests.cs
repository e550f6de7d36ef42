/*
 * Checks that CommandArgs fills an options object from slash-prefixed arguments, rejects bad input
 * and prints help. The switches and parameters are declared by attributes on the nested Options
 * class, and each test passes a fresh instance to Parse or ShowHelp.
 */
using System;
using System.IO;
using ElteLix.Library;
using Xunit;

namespace ElteLix.Library.Tests
{
    public class CommandArgsTests
    {
        public enum Mode { Fast, Slow }

        public class Options
        {
            [CommandLineSwitch("verbose", "Writes more")]
            public bool Verbose { get; set; }

            /// <summary>
            /// The third argument marks count as compulsory, so leaving it out makes Parse fail.
            /// </summary>
            [CommandLineParameter("count", "How many", true)]
            public int Count { get; set; }

            [CommandLineParameter("mode", "Fast or Slow")]
            public Mode Mode { get; set; }
        }

        [Fact]
        public void ParseFillsSwitchesAndTypedParameters()
        {
            var options = new Options();
            // "/VERBOSE" in upper case still sets the "verbose" switch, so switch names match
            // without regard to case.
            CommandArgs.Parse(new[] { "/VERBOSE", "/count:42", "/mode:Slow" }, options);

            Assert.True(options.Verbose);
            Assert.Equal(42, options.Count);
            Assert.Equal(Mode.Slow, options.Mode);
        }

        /// <summary>
        /// Each case gives the exception type first and then the arguments. A lone "/verbose"
        /// misses the compulsory count, and "/other" names no declared member. "many" cannot become
        /// an Int32. "slow" is rejected because the enum value is Slow, so enum values are matched
        /// with case.
        /// </summary>
        [Theory]
        [InlineData(typeof(ArgumentException), "/verbose")]
        [InlineData(typeof(ArgumentException), "/count:1", "/other")]
        [InlineData(typeof(FormatException), "/count:many")]
        [InlineData(typeof(FormatException), "/count:1", "/mode:slow")]
        public void ParseRejectsMissingUnknownAndBadValues(Type expected, params string[] arguments)
        {
            var error = Record.Exception(() => CommandArgs.Parse(arguments, new Options()));
            Assert.IsType(expected, error);
        }

        [Fact]
        public void ShowHelpListsEverySwitchAndParameter()
        {
            var output = new StringWriter();
            var original = Console.Out;
            // Help is written to Console.Out, so the output is captured here. The finally block
            // restores the original writer even if ShowHelp throws.
            Console.SetOut(output);
            try
            {
                CommandArgs.ShowHelp(new Options());
            }
            finally
            {
                Console.SetOut(original);
            }

            var text = output.ToString();
            Assert.Contains("/verbose", text);
            Assert.Contains("Writes more", text);
            // Parameters are listed as their name, a tab and the CLR type name of the property.
            Assert.Contains("count\tInt32", text);
            Assert.Contains("Compulsory parameter not specified.", text);
        }
    }
}
