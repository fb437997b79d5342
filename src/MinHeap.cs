/*
 * Keeps int items in a binary min-heap ordered by float keys, held in two parallel arrays that
 * double in size when full. Push moves the new entry up from the end, and Pop removes the root and
 * moves the last entry down from the top.
 */
using System;

namespace EconomyOverhaul
{
    // Binary min-heap of ports keyed by their best-known distance.

    internal sealed class MinHeap
    {
        // Parallel arrays: the port index and its key (the best-known distance).
        private int[] items = new int[256];
        private float[] keys = new float[256];
        private int count;

        internal int Count => count;

        internal void Push(int item, float key)
        {
            if (count == items.Length)
            {
                // Doubling keeps pushes cheap on average: a full 256-entry heap grows to 512.
                Array.Resize(ref items, count * 2);
                Array.Resize(ref keys, count * 2);
            }
            int slot = count++;
            while (slot > 0)
            {
                // Parent of slot 5 is (5 - 1) >> 1 = 2.
                int parent = (slot - 1) >> 1;
                // Equal keys stop the climb, so the newer item sits below the older one.
                if (keys[parent] <= key) break;
                items[slot] = items[parent];
                keys[slot] = keys[parent];
                slot = parent;
            }
            items[slot] = item;
            keys[slot] = key;
        }

        // The port with the shortest known distance.
        internal int Pop()
        {
            // Pop expects Count above zero, because the root holds the smallest key.
            int top = items[0];
            count--;
            int moved = items[count];
            float movedKey = keys[count];
            int slot = 0;
            while (true)
            {
                int child = 2 * slot + 1;
                if (child >= count) break;
                // The smaller child rises, so the heap order holds on both branches.
                if (child + 1 < count && keys[child + 1] < keys[child]) child++;
                if (keys[child] >= movedKey) break;
                items[slot] = items[child];
                keys[slot] = keys[child];
                slot = child;
            }
            // When count drops to zero, the popped item was the only one, so nothing is put back.
            if (count > 0)
            {
                items[slot] = moved;
                keys[slot] = movedKey;
            }
            return top;
        }
    }
}
