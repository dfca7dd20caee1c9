using System.Collections.Generic;
using App.BatchPrint;
using Xunit;

namespace CadBatchPrint.Tests
{
    public class NaturalSortTests
    {
        [Fact]
        public void DigitRunsSortAsNumbersAndLettersIgnoreCase()
        {
            var names = new List<string> { "S10", "s2", "S1", "A" };
            names.Sort(new NaturalComparer());
            Assert.Equal(new[] { "A", "S1", "s2", "S10" }, names);
        }
    }
}
