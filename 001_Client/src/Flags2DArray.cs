/*
 * Stores a square grid of booleans as a quadtree and merges every quadrant that is fully true or
 * fully false into one leaf. The grid is built from a row-major table, simplified bottom-up, and
 * then read cell by cell through At. Nodes come from, and return to, a static free list shared by
 * all instances. The first use of the class runs a self-check on random grids.
 */
using System;
using System.Collections.Generic;

class Flags2DArray
{
    class Node
    {
        /// <summary>
        /// 1 means all true, -1 means all false, and 0 means mixed with four children.
        /// </summary>
        public sbyte value;
        public Node lt, rt, rb, lb;

        public void Simplify()
        {
            if (value == 0)
            {
                lt.Simplify();
                rt.Simplify();
                rb.Simplify();
                lb.Simplify();

                // Simplified children carry -1, 0 or 1, so a sum of 4 or -4 happens only when all
                // four are uniform leaves of the same value.
                int sum = lt.value + rt.value + rb.value + lb.value;
                if (sum == -4 || sum == 4)
                {
                    value = lt.value;

                    FreeNode(lt);
                    lt = null;
                    FreeNode(rt);
                    rt = null;
                    FreeNode(rb);
                    rb = null;
                    FreeNode(lb);
                    lb = null;
                }
            }
        }

        /// <summary>
        /// Descends into the quadrant containing the point, halving size and shifting coordinates.
        /// For example, with size 4, point (3,1) goes to rt as (1,1) with size 2.
        /// </summary>
        public sbyte ValueAt(int x, int y, int size)
        {
            if (value != 0)
                return value;
            else
            {
                int hSize = size / 2;
                if (x < hSize)
                    if (y < hSize)
                        return lt.ValueAt(x, y, hSize);
                    else
                        return lb.ValueAt(x, y - hSize, hSize);
                else
                    if (y < hSize)
                    return rt.ValueAt(x - hSize, y, hSize);
                else
                    return rb.ValueAt(x - hSize, y - hSize, hSize);
            }
        }
    }

    /// <summary>
    /// Free nodes reused by GetNode; FreeNode and Release add to it.
    /// </summary>
    static List<Node> pool = new List<Node>();
    int mSize;
    Node root;

    /// <summary>
    /// The size should be a power of two, as in the self-check, and the table is read row-major as
    /// x + y * size.
    /// </summary>
    public Flags2DArray(int size, bool[] table)
    {
        mSize = size;
        root = BuildNode(0, 0, size, table);
        root.Simplify();
    }

    /// <summary>
    /// Runs once, before the class is first used, and checks grids of size 1 through 512.
    /// </summary>
    static Flags2DArray()
    {
        RunUnitTest();
    }

    public bool At(int x, int y)
    {
        return root.ValueAt(x, y, mSize) > 0;
    }

    public void Release()
    {
        Release(ref root);
    }

    void Release(ref Node node)
    {
        if (node != null)
        {
            Release(ref node.lb);
            Release(ref node.lt);
            Release(ref node.rb);
            Release(ref node.rt);

            FreeNode(node);
        }
    }

    /// <summary>
    /// Recurses down to single cells; a one-cell leaf becomes 1 for true or -1 for false.
    /// </summary>
    Node BuildNode(int x, int y, int size, bool[] table)
    {
        Node node = GetNode();
        if (size == 1)
        {
            node.value = table[x + y * mSize] ? (sbyte)(1) : (sbyte)(-1);
        }
        else
        {
            int hSize = size / 2;

            node.value = 0;
            node.lt = BuildNode(x, y, hSize, table);
            node.rt = BuildNode(x + hSize, y, hSize, table);
            node.rb = BuildNode(x + hSize, y + hSize, hSize, table);
            node.lb = BuildNode(x, y + hSize, hSize, table);
        }

        return node;
    }

    static Node GetNode()
    {
        int count = pool.Count;
        if (count > 0)
        {
            Node node = pool[count - 1];
            pool.RemoveAt(count - 1);
            return node;
        }
        else
            return new Node();
    }

    /// <summary>
    /// Clears the node so that a reused node starts as an empty, mixed node.
    /// </summary>
    static void FreeNode(Node node)
    {
        node.value = 0;
        node.lb = null;
        node.lt = null;
        node.rb = null;
        node.rt = null;

        pool.Add(node);
    }

    static void RunUnitTest()
    {
        for (int n = 0; n < 10; n++)
        {
            int size = 1 << n;

            bool[] table = new bool[size * size];
            // The fixed seed makes every run test the same grids.
            Random rnd = new Random(777);

            for (int i = 0; i < table.Length; i++)
                table[i] = rnd.Next() % 2 == 0;

            Flags2DArray flex = new Flags2DArray(size, table);

            for (int i = 0; i < size; i++)
                for (int k = 0; k < size; k++)
                {
                    DBG.Diagnostics.Assert(flex.At(i, k) == table[i + k * size], "Flags2DArray UT failed on test of size " + size);
                    if (flex.At(i, k) != table[i + k * size])
                    {
                        flex.At(i, k);
                    }
                }

            flex.Release();
        }
        Log.d("Flags2DArray UT is done");
    }
}
