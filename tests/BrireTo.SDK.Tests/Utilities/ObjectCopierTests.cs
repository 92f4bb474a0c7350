/*
 * Checks that ObjectCopier.Clone returns an equal but separate deep copy of a serializable object,
 * and null for null.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Utilities;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    public class ObjectCopierTests
    {
        /// <summary>
        /// The sample type is marked serializable so it can be cloned.
        /// </summary>
        [Serializable]
        public class Sample
        {
            public string Name { get; set; }
            public List<int> Values { get; set; }
        }

        [Fact]
        public void CloneIsEqualDeepCopyOfSerializableType()
        {
            var source = new Sample { Name = "a", Values = new List<int> { 1, 2 } };

            var copy = ObjectCopier.Clone(source);

            Assert.NotSame(source, copy);
            // The list being a separate instance shows the copy is deep, not just a copy of the
            // outer object.
            Assert.NotSame(source.Values, copy.Values);
            Assert.Equal(source.Name, copy.Name);
            Assert.Equal(source.Values, copy.Values);
            Assert.Null(ObjectCopier.Clone<Sample>(null));
        }
    }
}
