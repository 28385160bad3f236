namespace Agilent.Cdf.DataAccess
{
	using System;
    using System.Collections;
    using System.Runtime.Serialization;

	/// <summary>
	/// Encapsulates a buffer of primitive values as a collection, while avoiding
	/// allocation of overly large (> 85k) arrays. Normally, used externally 
	/// via implicit conversion - see FromValueType.
	/// </summary>
    [Serializable]
    public class ListValue : ICollection, ISerializable
	{
        private readonly Type m_elementType;
        private IList m_buffer;

        readonly char[] m_separators = { ',', ' ' };
      
		/// <summary>
		/// The caller has already determined the type of buffer to use. 
        /// This constructor is called by the public constructors.
		/// </summary>
		/// <param name="privateBuffer">this normally gets set to an Array, but for large buffers
		/// it can be set to a jagged array of segments, each of which is less than 85k in length</param>
        private ListValue(IList privateBuffer, Type elementType)
		{
			// The element type can be a string or an enum, but not any other object type.
			if (!elementType.IsPrimitive && elementType != typeof(string) && !elementType.IsEnum)
                throw new ArgumentException("Array must contain a primitive datatype, enum, or string.", "array");

			m_elementType = elementType;

			m_buffer = privateBuffer;
		}


        #region Array constructors
		/// <summary>
		/// Construct a ListValue from an Array. For large buffers, the data will be 
		/// accessed via a jagged Array to avoid allocations over 85k in length.
        /// WARNING: note that for large buffers, the full array is NOT cloned!
		/// </summary>
		/// <param name="array"></param>
        public ListValue(Array array)
			: this(null, array.GetType().GetElementType())
		{
			// This runs after the private constructor has already checked the element type, so an
			// unsupported type is reported before a rank error.
			if (array.Rank != 1)
                throw new ArgumentException("Array must be of rank 1.", "array");

			// Only primitive arrays of 65536 bytes or more are split into segments. Enums, strings
			// and smaller arrays are cloned whole, so later changes to the caller's array do not
			// show up here.
			if (m_elementType.IsPrimitive && Buffer.ByteLength(array) >= JaggedBuffer.BytesPerSegment)
                m_buffer = new JaggedBuffer(array);
			else
				m_buffer = (Array)array.Clone();
		}
        #endregion

        
        #region ValueType constructors

		/// <summary>
		/// The one-element array is created with the value's runtime type, so ElementType matches
		/// the boxed value rather than ValueType.
		/// </summary>
		private static IList CreateBufferForValueType(System.ValueType value)
		{
			Array buffer = Array.CreateInstance(value.GetType(), 1);
			buffer.SetValue(value, 0);
			return buffer;
		}

        /// <summary>
        /// Construct a ListValue from a value type by packing the value type in a single element Array.
        /// </summary>
        /// <param name="value"></param>
        public ListValue(System.ValueType value)
            : this(CreateBufferForValueType(value), value.GetType())
        { }
       
		/// <summary>
		/// Implicit conversion from ValueType to ListValue
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static implicit operator ListValue(System.ValueType value)
		{
			return FromValueType(value);
		}

		/// <summary>
		/// Create a ListValue of one element from a value-type
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static ListValue FromValueType(System.ValueType value)
		{
            return new ListValue(value);
		}

		/// <summary>
		/// Explicit conversion from ListValue back to a plain value type
		/// Throws an exception if the ListValue has a length > 1
		/// </summary>
		/// <param name="bufferValue"></param>
		/// <returns></returns>
		public static explicit operator System.ValueType(ListValue bufferValue)
		{
			return bufferValue.ToValueType();
		}

		/// <summary>
		/// See explicit conversion. If the length of the ListValue is not 1, an exception
		/// will be thrown.
		/// </summary>
		/// <returns></returns>
		public ValueType ToValueType()
		{
            // Only successful if the array has one item.
            if (Length != 1)
                throw new InvalidCastException("ListValue is wrong length to cast to a single ValueType.");
            // Even it's a valuetype, this leads to a boxed value being returned, which tends to be what
            // we want.
            return (ValueType)this[0];
		}
        #endregion
        
        #region Indexer functions

        /// <summary>
		/// Returns the individual index, boxed for valuetypes
		/// </summary>
		public object this[int index]
		{
			get
			{
                // Boxes value-type elements on every access. For a jagged buffer, the index is
                // split into segment and element first.
                return m_buffer[index];
            }
        }

		/// <summary>
        /// Returns the number of items in the buffer.
        /// </summary>
        public int Length
		{
			get
			{
                return m_buffer.Count;
            }
        }
        
        /// <summary>
		/// Determine the underlying element Type of the contained buffer.
		/// </summary>
		public Type ElementType
		{
			get
			{
				return m_elementType;
			}
		}


        /// <summary>
        /// Returns an array. For large buffers, the actual data is converted to a single flat array.
        /// </summary>
        /// <returns></returns>
        public Array ToArray()
        {
            // Warning: for jagged buffers, this will allocate all the memory at once.
            Array result = Array.CreateInstance(ElementType, Length);
            // A jagged buffer uses its own segment-by-segment CopyTo.
            m_buffer.CopyTo(result, 0);
            return result;
        }

        /// <summary>
        /// Gets the internal array, if any, without necessarily defensively cloning it.
        /// </summary>
        internal Array InnerArray
        {
            get 
            {
                // Returns null when the data is held in segments.
                return m_buffer as Array;
            }
        }

        #endregion

        #region ICollection Members

        /// <summary>
        /// Supports ICollection, used by GetHashCode
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return m_buffer.GetEnumerator();
        }

        /// <summary>
        /// Supports ICollection, used by GetHashCode
        /// </summary>
        bool ICollection.IsSynchronized
        {
            get { return m_buffer.IsSynchronized; }
        }

        /// <summary>
        /// Supports ICollection, used by GetHashCode
        /// </summary>
        int ICollection.Count
        {
            get { return m_buffer.Count; }
        }

        /// <summary>
        /// Supports ICollection, used by GetHashCode
        /// </summary>
        object ICollection.SyncRoot
        {
            get { return m_buffer.SyncRoot; }
        }

        /// <summary>
        /// Supports ICollection, used by GetHashCode
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            m_buffer.CopyTo(array, index);
        }


        #endregion

        #region Binary I/O to a byte buffer


        /// <summary>
        /// Internal method to copy data into a byte buffer. The return value is the byte count.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="srcByteOffset"></param>
        /// <returns></returns>
        public int FillBuffer(byte[] buffer, int srcByteOffset)
		{
			Array dataBuffer = m_buffer as Array;
			if (dataBuffer == null)
			{
				// For a jagged buffer, srcByteOffset is rewritten to be relative to the returned
				// segment. A single call never crosses a segment boundary, so callers must keep
				// calling with the offset advanced by the returned count until it returns 0.
				dataBuffer = ((JaggedBuffer)m_buffer).GetBuffer(ref srcByteOffset);
				if (dataBuffer == null)
					return 0;
			}

			// Space in the destination. The copy is the smaller of this and the bytes left after
			// srcByteOffset.
			int sizeOfBuffer = Buffer.ByteLength(buffer);
            int sizeOfRemainingData = Buffer.ByteLength(dataBuffer) - srcByteOffset;
			int minSize = Math.Min(sizeOfBuffer, sizeOfRemainingData);
			// A zero-length destination, or an offset at or past the end of the data, copies
			// nothing.
			if (minSize <= 0)
				return 0;
			Buffer.BlockCopy(dataBuffer, srcByteOffset, buffer, 0, minSize);
			return minSize;
		}
		#endregion

        #region Externalized I/O

        /// <summary>
        /// Convert to a serialized stream.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        void System.Runtime.Serialization.ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            GetObjectData(info, context);
        }


        /// <summary>
        /// Underlying .Net serializtion function.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Dev 12 builds are breaking our ability to do serialization since the version number
            // defaults to the higher number. Stop that.
            String[] parts = info.AssemblyName.Split(m_separators);
            // Keeps only the text before the first comma or space, which is the simple assembly
            // name. Version, culture and key parts are dropped from the stream.
            info.AssemblyName = parts[0];

            Array dataBuffer = m_buffer as Array;
            if (dataBuffer == null)
                dataBuffer = ((JaggedBuffer)m_buffer).ToArray();
            info.AddValue("array", dataBuffer);
            return;

        }

        /// <summary>
        /// Underlying .Net deserialization function.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected ListValue(SerializationInfo info, StreamingContext context)
            : this((Array)info.GetValue("array", typeof(Array)))
        {
            return;
        }

        #endregion
        
		#region JaggedBuffer class
		// This class implements a read-only IList. For the purposes of ListValue
		// it just implements some very basic read functions.
		[Serializable]
		private class JaggedBuffer : IList
		{
			public const int BytesPerSegment = 65536;

			private readonly int m_length;
			private readonly int m_segmentLength;
            private readonly int m_segmentByteLength;
            private readonly int m_numSegments;
			private readonly Array[] m_segments;

            /// <summary>
            /// Internal constructor.
            /// </summary>
            /// <param name="array"></param>
            public JaggedBuffer(Array array)
			{
                m_length = array.Length;
                Type elementType = array.GetType().GetElementType();
                int elementSize = Buffer.ByteLength(array) / array.Length;
                // Each segment holds as many whole elements as fit in 65536 bytes, which keeps it
                // under the 85k large-object size. For example, doubles (8 bytes) give 8192
                // elements and 65536 bytes per segment.
                m_segmentLength = BytesPerSegment / elementSize;
                m_segmentByteLength = m_segmentLength * elementSize;
                // Ceiling division. For example, 100000 doubles give 13 segments: 12 full ones of
                // 8192 and a last one of 1696.
                m_numSegments = (m_length + m_segmentLength - 1) / m_segmentLength;
                m_segments = new Array[m_numSegments];

                // Guards the last-segment handling, which assumes at least one segment.
                if (m_numSegments > 0)
                {
                    int start = 0;
                    for (int i = 0; i < m_numSegments - 1; ++i)
                    {
                        Array segment = m_segments[i] = Array.CreateInstance(elementType, m_segmentLength);
                        Array.Copy(array, start, segment, 0, m_segmentLength);
                        start += m_segmentLength;
                    }
                    // Only the last segment may be shorter than m_segmentLength. Indexing, CopyTo
                    // and GetBuffer all rely on this.
                    int lastSegmentLength = array.Length - start;
                    Array lastSegment = Array.CreateInstance(elementType, lastSegmentLength);
                    Array.Copy(array, start, lastSegment, 0, lastSegmentLength);
                    m_segments[m_numSegments - 1] = lastSegment;
                }
			}

			public object this[int index]
			{
				get
				{
					// For example, index 10000 with 8192 elements per segment gives segment 1,
					// element 1808.
					int segIndex = index / m_segmentLength;
					int elemIndex = index % m_segmentLength;
					return m_segments[segIndex].GetValue(elemIndex);
				}
			}

			#region IList Members

			public bool IsReadOnly
			{
				// Every mutating IList member throws NotSupportedException. The list contents are
				// fixed once built.
				get { return true; }
			}

			object System.Collections.IList.this[int index]
			{
				get
				{
					return this[index];
				}
				set
				{
					throw new NotSupportedException("read-only list");
				}
			}

			public void RemoveAt(int index)
			{
				throw new NotSupportedException("read-only list");
			}

			public void Insert(int index, object value)
			{
				throw new NotSupportedException("read-only list");
			}

			public void Remove(object value)
			{
				throw new NotSupportedException("read-only list");
			}

			public bool Contains(object value)
			{
				// A linear scan through every element of every segment.
				return IndexOf(value) >= 0;
			}

			public void Clear()
			{
				throw new NotSupportedException("read-only list");
			}

			public int IndexOf(object value)
			{
				for (int i = 0; i < m_length; ++i)
				{
					// Uses object.Equals on boxed elements, so a boxed int does not match a boxed
					// long of the same value.
					if (Equals(this[i], value))
						return i;
				}
				return -1;
			}

			public int Add(object value)
			{
				throw new NotSupportedException("read-only list");
			}

			public bool IsFixedSize
			{
				get { return true; }
			}

			public void CopyTo(Array array, int index)
			{
				int currIndex = index;
				// Each segment is copied whole, and the destination position advances by the full
				// segment length. This is correct because only the final segment is shorter.
				for (int i = 0; i < m_numSegments; ++i)
				{
					Array segment = m_segments[i];
					segment.CopyTo(array, currIndex);
					currIndex += m_segmentLength;
				}
			}

			public bool IsSynchronized
			{
				get { return false; }
			}

			public int Count //ICollection.Count
			{
				get { return m_length; }
			}

			public object SyncRoot //ICollection.SyncRoot
			{
				get { return null; }
			}

			#endregion

			#region IEnumerable Members

			public IEnumerator GetEnumerator()
			{
				return new Enumerator(this);
			}

			#endregion

            /// <summary>
            /// Returns the primitive data as a single sweep Array.
            /// </summary>
            /// <returns></returns>
            public Array ToArray()
            {
                // A jagged buffer is only built from at least 65536 bytes, so segment 0 always
                // exists here.
                Array result = Array.CreateInstance(m_segments[0].GetType().GetElementType(), m_length);
                this.CopyTo(result, 0);
                return result;
            }

            public Array GetBuffer(ref int srcByteOffset)
			{
				if (srcByteOffset < 0)
					throw new System.ArgumentOutOfRangeException("srcByteOffset", srcByteOffset,
						"Must be non-negative.");

				// Maps a byte offset in the whole list to a segment and an offset inside it. For
				// example, offset 70000 with 65536-byte segments gives segment 1, offset 4464.
				int segmentIndex = srcByteOffset / m_segmentByteLength;
				// An offset past the last segment returns null. FillBuffer then reports 0 bytes.
				if (segmentIndex >= m_segments.Length)
					return null;
				srcByteOffset = srcByteOffset % m_segmentByteLength;
				return m_segments[segmentIndex];
			}

			/// <summary>
			/// Enumerator class for the jagged ListValue.
			/// </summary>
			private class Enumerator : IEnumerator, IDisposable
			{
				private Array[] m_segments;
				private Array m_segment;
				private int m_segmentIndex;
				private int m_elementIndex;

				public Enumerator(JaggedBuffer buffer)
				{
					m_segments = buffer.m_segments;
					Reset();
				}

				public void Reset()
				{
					m_segmentIndex = 0;
					// Starts before the first element, so the first MoveNext lands on index 0.
					m_elementIndex = -1;
					// Reads segment 0 without a check. That is sound because a JaggedBuffer always
					// has one or more segments.
					m_segment = m_segments[0];
				}

				public object Current
				{
					get
					{
						return m_segment.GetValue(m_elementIndex);
					}
				}

				public bool MoveNext()
				{
					if (m_segment == null)
						return false;

					// When the current segment is used up, moves to the start of the next one.
					// After the last segment, m_segment becomes null, so any further MoveNext
					// keeps returning false.
					if (++m_elementIndex >= m_segment.Length)
					{
						if (++m_segmentIndex >= m_segments.Length)
						{
							m_segment = null;
							return false;
						}
						else
						{
							m_segment = m_segments[m_segmentIndex];
							m_elementIndex = 0;
						}
					}
					return true;
				}

				public void Dispose()
				{
					m_segments = null;
					m_segment = null;
				}
			}
		}

		#endregion

	} //ListValue

}
