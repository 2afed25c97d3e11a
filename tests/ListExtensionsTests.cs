/*
 * Checks ChunkBy and TakeLast. 450 items in chunks of 200 give 200, 200 and 50 in their original
 * order, and an empty list gives no chunks. TakeLast returns the whole input when asked for more
 * items than it has.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BeldaRo.Tests {
    public class ListExtensionsTests {
        [Fact]
        public void ChunkBy_SplitsInOrder_AndEmptyGivesNoChunks() {
            var chunks = Enumerable.Range(0, 450).ToList().ChunkBy(200);

            Assert.Equal(new[] { 200, 200, 50 }, chunks.Select(c => c.Count));
            Assert.Equal(Enumerable.Range(0, 450), chunks.SelectMany(c => c));
            Assert.Empty(new List<int>().ChunkBy(200));
        }

        [Fact]
        public void TakeLast_GivesTheFinalItems_OrAllWhenFewer() {
            Assert.Equal(new[] { 3, 4 }, new[] { 1, 2, 3, 4 }.TakeLast(2));
            Assert.Equal(new[] { 1, 2 }, new[] { 1, 2 }.TakeLast(100));
        }
    }
}
