/*
 * Exercises ListValue with xUnit: wrapping arrays and single values, reading elements back through
 * the indexer, ToArray, enumeration and CopyTo, streaming raw bytes through FillBuffer, and a
 * BinaryFormatter round trip. LargeDoubles supplies an array long enough to span several segments,
 * and the two MemberData sources feed it, a short array, and char and bool arrays to the theories.
 * Each test builds its own ListValue, so tests share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace Agilent.Cdf.DataAccess.Tests
{
    public class ListValueTests
    {
        // 100000 doubles are 800000 bytes: 13 segments of 8192 elements, the last one shorter.
        private static double[] LargeDoubles()
        {
            // Each element is i * 1.5, so index 8192 holds 12288 and differs from its neighbours,
            // making a misplaced segment boundary show up as a wrong value.
            double[] array = new double[100000];
            for (int i = 0; i < array.Length; ++i)
                array[i] = i * 1.5;
            return array;
        }

        public static IEnumerable<object[]> Arrays()
        {
            yield return new object[] { new double[] { 1.5, -2, 3 } };
            yield return new object[] { LargeDoubles() };
        }

        // Element sizes that differ from their marshalled sizes: char is 2 bytes, bool 1.
        public static IEnumerable<object[]> FillBufferArrays()
        {
            // Reuses the doubles from Arrays so FillBuffer is checked on both the short and the
            // segmented case.
            foreach (object[] data in Arrays())
                yield return data;
            char[] chars = new char[100000];
            for (int i = 0; i < chars.Length; ++i)
                chars[i] = (char)('a' + i % 26);
            yield return new object[] { chars };
            bool[] bools = new bool[70000];
            // Every third element is true, so the bytes mix ones and zeros.
            for (int i = 0; i < bools.Length; i += 3)
                bools[i] = true;
            yield return new object[] { bools };
        }

        [Fact]
        public void WrapsArrays()
        {
            int[] small = { 1, 2, 3 };
            var smallList = new ListValue(small);
            // Changing the source after construction must not show through index 0, so the test
            // expects ListValue to keep its own copy.
            small[0] = 99;
            Assert.Equal(1, smallList[0]);

            double[] large = LargeDoubles();
            var largeList = new ListValue(large);
            Assert.Equal(large.Length, largeList.Length);
            Assert.Equal(typeof(double), largeList.ElementType);
            // 8191 and 8192 sit on either side of the first segment boundary, and the last index
            // reaches into the shorter final segment.
            foreach (int i in new[] { 8191, 8192, large.Length - 1 })
                Assert.Equal(large[i], largeList[i]);

            // Both a two-dimensional array and a DateTime element type are expected to be
            // rejected.
            Assert.Throws<ArgumentException>(() => new ListValue(new int[2, 2]));
            Assert.Throws<ArgumentException>(() => new ListValue(new DateTime[1]));
        }

        [Fact]
        public void WrapsOneValueAndBack()
        {
            // The implicit conversion from int gives a one-element list whose ElementType is int.
            ListValue fromInt = 42;
            Assert.Equal(typeof(int), fromInt.ElementType);
            Assert.Equal(42, (ValueType)fromInt);

            var fromEnum = ListValue.FromValueType(DayOfWeek.Friday);
            Assert.Equal(typeof(DayOfWeek), fromEnum.ElementType);
            Assert.Equal(DayOfWeek.Friday, fromEnum.ToValueType());

            var many = new ListValue(new[] { 1, 2 });
            // Converting back to a single value is expected to fail once the list holds two
            // elements.
            Assert.Throws<InvalidCastException>(() => many.ToValueType());
        }

        [Fact]
        public void ReadsAllElementsOfSegmentedBuffer()
        {
            double[] source = LargeDoubles();
            var list = new ListValue(source);

            Assert.Equal(source, (double[])list.ToArray());

            var enumerated = new List<double>();
            foreach (double value in list)
                enumerated.Add(value);
            Assert.Equal(source, enumerated);

            double[] copy = new double[source.Length + 2];
            list.CopyTo(copy, 2);
            // Copying starts at index 2, so only the range from 2 onwards is compared with the
            // source.
            Assert.Equal(source, copy[2..]);
        }

        [Theory]
        [MemberData(nameof(FillBufferArrays))]
        public void FillBufferGivesTheArrayBytes(Array source)
        {
            var list = new ListValue(source);
            // Buffer.ByteLength counts primitive bytes: 100000 chars give 200000 and 70000 bools
            // give 70000.
            byte[] expected = new byte[Buffer.ByteLength(source)];
            Buffer.BlockCopy(source, 0, expected, 0, expected.Length);

            // 5000 does not divide 65536, so reads end inside a segment and at its end.
            byte[] buffer = new byte[5000];
            var actual = new List<byte>();
            int offset = 0, read;
            while ((read = list.FillBuffer(buffer, offset)) > 0)
            {
                actual.AddRange(buffer[..read]);
                offset += read;
            }
            Assert.Equal(expected, actual);
            // At an offset equal to the total byte length, FillBuffer must return 0, which is what
            // ends the read loop.
            Assert.Equal(0, list.FillBuffer(buffer, expected.Length));
        }

        [Theory]
        [MemberData(nameof(Arrays))]
        public void SurvivesBinaryFormatterRoundTrip(Array source)
        {
            var stream = new MemoryStream();
#pragma warning disable SYSLIB0011 // BinaryFormatter is how callers serialize ListValue.
            var formatter = new BinaryFormatter();
            formatter.Serialize(stream, new ListValue(source));
            // Rewinds so Deserialize reads from the start of what Serialize wrote.
            stream.Position = 0;
            var copy = (ListValue)formatter.Deserialize(stream);
#pragma warning restore SYSLIB0011

            Assert.Equal(source.GetType().GetElementType(), copy.ElementType);
            Assert.Equal(source.Length, copy.Length);
            Assert.Equal(source, copy.ToArray());
        }
    }
}
