using System;

namespace UT
{
    /// <summary>
    /// Marks a static method as a unit test of the game code; the method takes an IUTest.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class UTAttribute : Attribute
    {
        public UTAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// What a unit test reports its checks to.
    /// </summary>
    public interface IUTest
    {
        void Equal(object expected, object actual);
        void Assert(bool condition);
    }
}
