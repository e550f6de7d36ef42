/*
 * Checks that the member-based ToString keeps a null member's placeholder unchanged and formats
 * Age with D3, so 7 becomes "007".
 */
using ElteLix.Library.ExtensionMethods;
using Xunit;

namespace ElteLix.Library.Tests
{
    public class StringExtensionsTests
    {
        public class Person
        {
            public string Name { get; set; }
            public int Age { get; set; }
        }

        [Fact]
        public void NullMemberKeepsItsPlaceholder()
        {
            var text = StringExtensions.ToString(new Person { Age = 7 }, "{Name} is {Age:D3}");
            Assert.Equal("{Name} is 007", text);
        }
    }
}
