/*
 * Keeps items in arrival order on a singly linked chain. Enqueue appends at the tail, Dqueue takes
 * from the head, and a counter gives the length without walking the nodes.
 */
using System;

namespace WiFiDownloadWrapper
{
    // First-in first-out queue on linked nodes; the callers hold their own locks.
    class LinkedQueue<T>
    {
        private class Node
        {
            public T mValue;
            public Node mNext;
        }

        private Node mHead = null;
        private Node mTail = null;
        private int mLength = 0;

        public void Enqueue(T value)
        {
            Node node = new Node();
            node.mValue = value;
            // An empty queue has a null tail, so the first node becomes both head and tail.
            if (mTail == null)
                mHead = node;
            else
                mTail.mNext = node;
            mTail = node;
            mLength++;
        }

        public T Dqueue()
        {
            if (mHead == null)
                throw new Exception("LinkedQueue is empty");

            T value = mHead.mValue;
            mHead = mHead.mNext;
            // Taking the last node must clear the tail too, or the next Enqueue would link onto a
            // detached node while the head stayed null.
            if (mHead == null)
                mTail = null;
            mLength--;
            return value;
        }

        public int GetLength()
        {
            return mLength;
        }

        public void Clear()
        {
            // Nulling both ends drops the whole chain at once; no node is visited.
            mHead = null;
            mTail = null;
            mLength = 0;
        }
    }
}
