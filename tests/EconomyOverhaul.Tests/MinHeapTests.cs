/*
 * Pushes 300 ports into a MinHeap, then checks that they pop in non-decreasing key order and that
 * the heap ends empty.
 */
using EconomyOverhaul;
using Xunit;

namespace EconomyOverhaul.Tests
{
    public class MinHeapTests
    {
        [Fact]
        public void PopsPortsByShortestDistanceAndGrowsPastItsFirstSize()
        {
            var heap = new MinHeap();
            // 37 and 300 share no factor, so the keys (port*37)%300 cover 0 to 299 once each; for
            // example, port 9 gets key 33.
            for (int port = 0; port < 300; port++) heap.Push(port, (port * 37) % 300);
            float last = -1;
            for (int i = 0; i < 300; i++)
            {
                int port = heap.Pop();
                float key = (port * 37) % 300;
                Assert.True(key >= last);
                last = key;
            }
            Assert.Equal(0, heap.Count);
        }
    }
}
