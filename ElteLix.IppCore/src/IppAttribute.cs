/*
 * Models an IPP attribute as a singly linked chain of nodes that mirrors the wire encoding. The
 * first node carries the name, and later nodes with empty names carry additional values. A
 * collection is a BegCollection node, then MemberAttributeName/value pairs, then an EndCollection
 * node. The public constructors encode CLR values through GetRawValueBytes, Parse rebuilds a chain
 * from bytes, and GetBytes writes it back. GetValue walks the chain with GetSingleValue, which
 * decodes one value per tag and advances a head reference, while GetCollection reassembles
 * members. ToString caches InternalDump's text until SetNextValue changes the chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ElteLix.IppCore
{
    public class IppAttribute
    {
        /// <summary>
        /// Shared zero-length array used for the names of additional-value nodes and for empty
        /// values.
        /// </summary>
        private static readonly byte[] EmptyBytes = Array.Empty<byte>();

        /// <summary>
        /// Keyed by attribute name with the default case-sensitive comparer. Used to parse enum
        /// names when encoding and to print integer values as enum names when dumping.
        /// </summary>
        private static readonly Dictionary<string, Type> KnownEnumTypes = new Dictionary<string, Type>
        {
            { "printer-state", typeof(PrinterState) },
            { "operations-supported", typeof(IppOperation) },
            { "job-state", typeof(JobState) },
            { "finishings", typeof(Finishings) },
            { "finishings-default", typeof(Finishings) },
            { "finishings-supported", typeof(Finishings) },
            { "print-quality", typeof(PrintQuality) },
            { "print-quality-supported", typeof(PrintQuality) },
            { "print-quality-default", typeof(PrintQuality) },
            { "orientation-requested", typeof(OrientationRequested) },
            { "orientation-requested-default", typeof(OrientationRequested) },
            { "orientation-requested-supported", typeof(OrientationRequested) },
        };

        /// <summary>
        /// Cached dump for ToString; null means it has to be rebuilt.
        /// </summary>
        private string _text;

        /// <summary>
        /// Stores both arrays as given without copying or checking the value length against the
        /// tag; Parse and the chain builders use it.
        /// </summary>
        public IppAttribute(IppAttributeTag tag, byte[] nameBytes, byte[] valueBytes)
        {
            Tag = tag;
            NameRawBytes = nameBytes ?? throw new ArgumentNullException(nameof(nameBytes));
            ValueRawBytes = valueBytes ?? throw new ArgumentNullException(nameof(valueBytes));
        }

        /// <summary>
        /// An attribute without a value, e.g. NoValue or Unsupported.
        /// </summary>
        public IppAttribute(IppAttributeTag tag, string name)
            : this(tag, name, null)
        {
        }

        /// <summary>
        /// The value's runtime type picks the encoding path. byte[] is tested before Array because
        /// a byte[] is also an Array and would otherwise be encoded item by item.
        /// </summary>
        public IppAttribute(IppAttributeTag tag, string name, object value)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            Tag = tag;
            NameRawBytes = Encoding.UTF8.GetBytes(name);

            if (value is byte[] rawBytes)
            {
                // Cloned so that later changes to the caller's array do not alter the attribute.
                ValueRawBytes = (byte[])rawBytes.Clone();
                return;
            }

            // This node holds the first plain item's bytes, and each later item becomes a nameless
            // node with that item's tag. For example, Keyword "k" with {"a","b"} gives node k:"a"
            // followed by a nameless node "b". An empty array leaves empty value bytes.
            if (value is Array values)
            {
                IppAttribute tail = null;
                ValueRawBytes = EmptyBytes;
                foreach (var item in values)
                {
                    if (item is Collection itemCollection)
                    {
                        var collectionAttr = new IppAttribute(IppAttributeTag.BegCollection, "", itemCollection);
                        if (tail == null)
                        {
                            tail = NextValue = collectionAttr.NextValue;
                        }
                        else
                        {
                            tail = tail.NextValue = collectionAttr;
                        }
                    }
                    else
                    {
                        var itemAttr = new IppAttribute(tag, name, item);
                        if (tail == null)
                        {
                            tail = this;
                            tail.ValueRawBytes = itemAttr.ValueRawBytes;
                        }
                        else
                        {
                            tail.NextValue = new IppAttribute(itemAttr.Tag, EmptyBytes, itemAttr.ValueRawBytes);
                        }
                    }
                    // An item can add more than one node, so the tail is moved to the true end
                    // before the next item is linked.
                    tail = GetTail(tail);
                }
            }
            else if (value is Collection collection)
            {
                if (tag != IppAttributeTag.BegCollection)
                {
                    throw new ArgumentException("Attribute tag must be Collection when value is an IPP Collection");
                }

                // Builds BegCollection (this node, empty value), then a MemberAttributeName node
                // and a copied value chain per entry, then EndCollection. An entry x=Integer 1
                // yields four nodes in total.
                ValueRawBytes = EmptyBytes;
                var tail = this;
                foreach (var entry in collection)
                {
                    tail = AppendCollectionEntry(tail, entry);
                }
                tail.NextValue = new IppAttribute(IppAttributeTag.EndCollection, EmptyBytes, EmptyBytes);
            }
            else
            {
                ValueRawBytes = GetRawValueBytes(tag, name, value);
            }
        }

        /// <summary>
        /// Shares the name and value arrays with the source. With cloneLinks the whole following
        /// chain is copied recursively; without it NextValue stays null so the caller can relink.
        /// </summary>
        private IppAttribute(IppAttribute attr, bool cloneLinks = false)
        {
            if (attr == null)
            {
                throw new ArgumentNullException(nameof(attr));
            }

            Tag = attr.Tag;
            NameRawBytes = attr.NameRawBytes;
            ValueRawBytes = attr.ValueRawBytes;
            if (cloneLinks && attr.NextValue != null)
            {
                NextValue = new IppAttribute(attr.NextValue, true);
            }
        }

        public IppAttributeTag Tag { get; }

        public byte[] NameRawBytes { get; private set; }

        public byte[] ValueRawBytes { get; private set; }

        /// <summary>
        /// Null ends the chain; non-null nodes hold additional values or collection structure.
        /// </summary>
        public IppAttribute NextValue { get; private set; }

        public string Name => Encoding.UTF8.GetString(NameRawBytes);

        /// <summary>
        /// Any exception from decoding or casting yields default(T). Only this node's value is
        /// decoded, so additional values are ignored.
        /// </summary>
        public T GetValueNoThrow<T>()
        {
            try
            {
                var value = this;
                return (T)GetSingleValue(typeof(T), ref value);
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// For an array type other than byte[], every value in the chain is decoded into an array
        /// of the element type; a chain of Integer 1 and 2 read as int[] gives {1, 2}.
        /// </summary>
        public T GetValue<T>()
        {
            if (typeof(T).IsArray && typeof(T) != typeof(byte[]))
            {
                var elementType = typeof(T).GetElementType() ?? throw new Exception("Should not reach here");
                var values = GetMultipleValues(elementType);
                var arr = Array.CreateInstance(elementType, values.Length);
                Array.Copy(values, arr, values.Length);
                return (T)(object)arr;
            }

            // A NoValue node with no bytes returns default(T), such as 0 for int, instead of
            // trying to cast the decoder's null.
            if (Tag == IppAttributeTag.NoValue && ValueRawBytes.Length == 0)
            {
                return default;
            }

            var value = this;
            return (T)GetSingleValue(typeof(T), ref value);
        }

        /// <summary>
        /// Emits the tag byte, a 2-byte name length, the name, a 2-byte value length and the value,
        /// then the same for each following node. "copies" with Integer 1 takes 1+2+6+2+4 = 15
        /// bytes.
        /// </summary>
        public byte[] GetBytes()
        {
            var bytes = new List<byte> { (byte)Tag };
            bytes.AddRange(BinaryReaderBE.GetBytes((short)NameRawBytes.Length));
            bytes.AddRange(NameRawBytes);
            bytes.AddRange(BinaryReaderBE.GetBytes((short)ValueRawBytes.Length));
            bytes.AddRange(ValueRawBytes);
            if (NextValue != null)
            {
                bytes.AddRange(NextValue.GetBytes());
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Expects one attribute: a named first node followed only by nameless nodes; a second name
        /// throws InvalidOperationException. Empty input returns null, and truncated input fails in
        /// the reader.
        /// </summary>
        public static IppAttribute Parse(byte[] bytes)
        {
            var stream = new BinaryBytesReaderBE(bytes);
            IppAttribute first = null, current = null;
            while (!stream.EOF)
            {
                var attr = new IppAttribute(
                    (IppAttributeTag)stream.ReadByte(),
                    stream.ReadBytes(stream.ReadInt16()),
                    stream.ReadBytes(stream.ReadInt16()));
                if (first == null)
                {
                    first = current = attr;
                }
                else if (attr.NameRawBytes.Length == 0)
                {
                    current = current.NextValue = attr;
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            return first;
        }

        public static Type GetEnumTypeForKnownAttribute(string name)
        {
            // Returns null for names without a registered enum type.
            return KnownEnumTypes.TryGetValue(name, out var t) ? t : null;
        }

        public string Dump()
        {
            return InternalDump();
        }

        /// <summary>
        /// Encodes one scalar value for the given tag. Tags without a case throw
        /// NotSupportedException, and wrong value types throw ArgumentException.
        /// </summary>
        private static byte[] GetRawValueBytes(IppAttributeTag tag, string name, object value)
        {
            switch (tag)
            {
                case IppAttributeTag.Unsupported:
                case IppAttributeTag.Unknown:
                case IppAttributeTag.NoValue:
                    // The literal string "null" is accepted like a real null.
                    if (value == null || value as string == "null")
                    {
                        return EmptyBytes;
                    }
                    throw new ArgumentException("value must be null for 'Unsupported', 'Unknown', or 'NoValue' attribute.");
                case IppAttributeTag.Integer:
                    // Convert.ToInt32 also accepts numeric strings: "12" becomes 00 00 00 0C.
                    return BinaryReaderBE.GetBytes(Convert.ToInt32(value));
                case IppAttributeTag.Boolean:
                    return new[] { Convert.ToBoolean(value) ? (byte)1 : (byte)0 };
                case IppAttributeTag.Enum:
                    int enumInt;
                    // Numeric value types convert directly. Strings are tried as integers first,
                    // so "3" gives 3. Otherwise the string is a dash-separated name looked up in
                    // the enum type registered for this attribute name, ignoring case.
                    if (value is ValueType)
                    {
                        enumInt = Convert.ToInt32(value);
                    }
                    else if (value is string enumStr)
                    {
                        if (!int.TryParse(enumStr, out enumInt))
                        {
                            if (KnownEnumTypes.TryGetValue(name, out var t))
                            {
                                enumInt = Convert.ToInt32(Enum.Parse(t, IppFormatter.DashSeparatedToCamelCase(enumStr), true));
                            }
                            else
                            {
                                throw new ArgumentException($"Cannot parse enum string. Attribute '{name}' is not registered as a well-known enum type.");
                            }
                        }
                    }
                    else
                    {
                        throw new ArgumentException("Invalid value type for 'Enum' attribute.");
                    }
                    return BinaryReaderBE.GetBytes(enumInt);
                case IppAttributeTag.OctetString:
                    if (value == null)
                    {
                        return EmptyBytes;
                    }
                    else if (value is string octStr)
                    {
                        // Non-hex characters are skipped and digits are paired: "0a:ff" gives
                        // bytes 0x0A and 0xFF. A trailing unpaired digit is dropped.
                        var bytes = new List<byte>();
                        int? first = null;
                        foreach (var c in octStr.ToUpper())
                        {
                            // Subtracting 55 maps 'A'..'F' to 10..15.
                            var digit = c >= '0' && c <= '9' ? c - '0' : (c >= 'A' && c <= 'F' ? c - 55 : -1);
                            if (digit >= 0)
                            {
                                if (first.HasValue)
                                {
                                    bytes.Add((byte)(first.Value * 16 + digit));
                                    first = null;
                                }
                                else
                                {
                                    first = digit;
                                }
                            }
                        }
                        return bytes.ToArray();
                    }
                    else
                    {
                        throw new ArgumentException("Invalid value for 'OctetString' attribute. Pass a byte[] or a valid hex string.");
                    }
                case IppAttributeTag.DateTime:
                    if (value is DateTimeOffset dtoVal)
                    {
                        return DateTimeOffsetToBytes(dtoVal);
                    }
                    else if (value is string dtoStr && DateTimeOffset.TryParse(dtoStr, out var dto))
                    {
                        return DateTimeOffsetToBytes(dto);
                    }
                    throw new ArgumentException("Invalid value for 'DateTime' attribute. Pass a DateTimeOffset value, or a valid string.");
                case IppAttributeTag.Resolution:
                    if (value is Resolution r)
                    {
                        // Nine bytes: cross-feed as 4 bytes, feed as 4 bytes, then the unit byte.
                        return BinaryReaderBE.GetBytes((int)r.CrossFeedResolution).Concat(BinaryReaderBE.GetBytes((int)r.FeedResolution)).Concat(new[] { r.Unit }).ToArray();
                    }
                    throw new ArgumentException("Value must be Resolution for 'Resolution' attribute");
                case IppAttributeTag.RangeOfInteger:
                    if (value is RangeOfIntegers range)
                    {
                        // Eight bytes: lower bound, then upper bound.
                        return BinaryReaderBE.GetBytes(range.LowerBound).Concat(BinaryReaderBE.GetBytes(range.UpperBound)).ToArray();
                    }
                    throw new ArgumentException("Value must be RangeOfInteger for 'RangeOfInteger' attribute");
                case IppAttributeTag.TextWithLanguage:
                case IppAttributeTag.NameWithLanguage:
                case IppAttributeTag.TextWithoutLanguage:
                case IppAttributeTag.NameWithoutLanguage:
                    if (value is string str)
                    {
                        var textBytes = Encoding.UTF8.GetBytes(str);
                        if (tag == IppAttributeTag.TextWithLanguage || tag == IppAttributeTag.NameWithLanguage)
                        {
                            // The language is fixed to "en". Value bytes are the language length,
                            // the language, the text length and the text, so "Hi" takes 2+2+2+2 =
                            // 8 bytes.
                            var languageBytes = Encoding.UTF8.GetBytes("en");
                            return BinaryReaderBE.GetBytes((short)languageBytes.Length).Concat(languageBytes).Concat(BinaryReaderBE.GetBytes((short)textBytes.Length)).Concat(textBytes).ToArray();
                        }
                        return textBytes;
                    }
                    throw new ArgumentException("Value must be string for 'Text' and 'Name' attribute");
                case IppAttributeTag.Keyword:
                    if (value is string keyword)
                    {
                        return Encoding.UTF8.GetBytes(keyword);
                    }
                    else if (value is Enum e)
                    {
                        // Enum values are written as their dash-separated names through
                        // IppFormatter.
                        return Encoding.UTF8.GetBytes(IppFormatter.CamelCaseToDashSeparated(Convert.ToString(e)));
                    }
                    throw new ArgumentException("Value must be string or enum for 'Keyword' attribute");
                case IppAttributeTag.Uri:
                    var uriString = Convert.ToString(value);
                    // A Uri object is accepted without the well-formedness check that strings must
                    // pass.
                    if (value is Uri || Uri.IsWellFormedUriString(uriString, UriKind.RelativeOrAbsolute))
                    {
                        return Encoding.UTF8.GetBytes(uriString);
                    }
                    throw new ArgumentException("Value must be Uri or valid uri string for 'Uri' attribute");
                case IppAttributeTag.UriScheme:
                case IppAttributeTag.Charset:
                case IppAttributeTag.NaturalLanguage:
                case IppAttributeTag.MimeMediaType:
                case IppAttributeTag.MemberAttributeName:
                    if (value is string strVal)
                    {
                        return Encoding.UTF8.GetBytes(strVal);
                    }
                    throw new ArgumentException($"Value must be string for '{tag}' attribute");
                default:
                    throw new NotSupportedException($"Attribute type '{tag}' is not supported.");
            }
        }

        /// <summary>
        /// Walks NextValue links to the last node; returns attr itself when it has no successor.
        /// </summary>
        private static IppAttribute GetTail(IppAttribute attr)
        {
            while (attr.NextValue != null)
            {
                attr = attr.NextValue;
            }
            return attr;
        }

        /// <summary>
        /// Deep-copies the entry because the copy's name is cleared and its last node gets relinked
        /// by the next append, which leaves the caller's entry unchanged. The member name moves
        /// into the value of a MemberAttributeName node, and the copied chain's tail is returned.
        /// </summary>
        private static IppAttribute AppendCollectionEntry(IppAttribute tail, IppAttribute entry)
        {
            var entryCopy = new IppAttribute(entry, true);
            tail = tail.NextValue = new IppAttribute(IppAttributeTag.MemberAttributeName, EmptyBytes, entryCopy.NameRawBytes);
            entryCopy.NameRawBytes = EmptyBytes;
            tail = tail.NextValue = entryCopy;
            return GetTail(tail);
        }

        /// <summary>
        /// Decodes the value at head, moves head past everything it consumed, and converts the
        /// result to the requested type.
        /// </summary>
        private static object GetSingleValue(Type type, ref IppAttribute head)
        {
            object value;
            // byte[] requests skip decoding and return this node's raw bytes whatever its tag.
            if (type == typeof(byte[]))
            {
                value = head.ValueRawBytes;
                head = head.NextValue;
            }
            else
            {
                value = GetSingleValue(ref head);
            }

            // Integers go to Enum.ToObject. Strings are converted from dash-separated to camel
            // case and then parsed case-sensitively.
            if (typeof(Enum).IsAssignableFrom(type))
            {
                if (value is int intVal)
                {
                    return Enum.ToObject(type, intVal);
                }
                else if (value is string stringVal)
                {
                    try
                    {
                        return Enum.Parse(type, IppFormatter.DashSeparatedToCamelCase(stringVal));
                    }
                    catch
                    {
                        // Enum types whose names end in "Keyword_Name" get a clearer error telling
                        // the caller to read the value as a string.
                        if (type.Name.EndsWith("Keyword_Name"))
                        {
                            throw new InvalidOperationException("Cannot not deserialize unknown keyword|name as enum. Please get the value as string.");
                        }
                        throw;
                    }
                }
            }

            // A null value passes for any requested type; a raw byte array can still be returned
            // as UTF-8 text when string is requested.
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            else if (value is byte[] bytes && type == typeof(string))
            {
                return Encoding.UTF8.GetString(bytes);
            }
            throw new InvalidOperationException("GetSingleValue() cannot yield the desired type");
        }

        /// <summary>
        /// Decodes head by its tag and always advances head one node; for collections GetCollection
        /// has first moved head to the EndCollection node. Value bytes that are too short for a
        /// fixed-size tag throw IndexOutOfRangeException.
        /// </summary>
        private static object GetSingleValue(ref IppAttribute head)
        {
            object value;
            switch (head.Tag)
            {
                case IppAttributeTag.Integer:
                    value = BinaryReaderBE.ReadInt32(head.ValueRawBytes, 0);
                    break;
                case IppAttributeTag.Boolean:
                    value = (head.ValueRawBytes[0] != 0);
                    break;
                case IppAttributeTag.Enum:
                    // Folds however many bytes are present big-endian: 00 00 00 05 gives 5.
                    value = head.ValueRawBytes.Aggregate(0, (int s, byte b) => { return s * 256 + b; });
                    break;
                case IppAttributeTag.OctetString:
                    value = head.ValueRawBytes;
                    break;
                case IppAttributeTag.DateTime:
                    value = BytesToDateTimeOffset(head.ValueRawBytes);
                    break;
                case IppAttributeTag.Resolution:
                {
                    var xFeed = BinaryReaderBE.ReadInt32(head.ValueRawBytes, 0);
                    var feed = BinaryReaderBE.ReadInt32(head.ValueRawBytes, 4);
                    var unit = head.ValueRawBytes[8];
                    value = new Resolution((uint)xFeed, (uint)feed, unit);
                    break;
                }
                case IppAttributeTag.RangeOfInteger:
                {
                    var lower = BinaryReaderBE.ReadInt32(head.ValueRawBytes, 0);
                    var upper = BinaryReaderBE.ReadInt32(head.ValueRawBytes, 4);
                    value = new RangeOfIntegers(lower, upper);
                    break;
                }
                case IppAttributeTag.TextWithLanguage:
                case IppAttributeTag.NameWithLanguage:
                {
                    var reader = new BinaryBytesReaderBE(head.ValueRawBytes);
                    var languageBytes = reader.ReadBytes(reader.ReadInt16());
                    var textBytes = reader.ReadBytes(reader.ReadInt16());

                    // ReSharper disable once UnusedVariable
                    var language = Encoding.UTF8.GetString(languageBytes);
                    value = Encoding.UTF8.GetString(textBytes);
                    break;
                }
                case IppAttributeTag.Uri:
                {
                    var val = Encoding.UTF8.GetString(head.ValueRawBytes, 0, head.ValueRawBytes.Length);
                    // Empty text decodes to null instead of an empty Uri.
                    value = string.IsNullOrEmpty(val) ? null : new Uri(val, UriKind.RelativeOrAbsolute);
                    break;
                }
                case IppAttributeTag.TextWithoutLanguage:
                case IppAttributeTag.NameWithoutLanguage:
                case IppAttributeTag.Keyword:
                case IppAttributeTag.UriScheme:
                case IppAttributeTag.Charset:
                case IppAttributeTag.NaturalLanguage:
                case IppAttributeTag.MimeMediaType:
                case IppAttributeTag.MemberAttributeName:
                    value = Encoding.UTF8.GetString(head.ValueRawBytes, 0, head.ValueRawBytes.Length);
                    break;
                case IppAttributeTag.BegCollection:
                {
                    value = GetCollection(ref head);
                    break;
                }
                case IppAttributeTag.Unsupported:
                case IppAttributeTag.Unknown:
                default:
                    // Unknown and unsupported tags decode to null but still consume their node.
                    value = null;
                    break;
            }
            head = head.NextValue;
            return value;
        }

        /// <summary>
        /// Collects values until the chain ends; a collection counts as one value even though it
        /// spans many nodes.
        /// </summary>
        private object[] GetMultipleValues(Type t)
        {
            var list = new List<object>();
            var head = this;
            while (head != null)
            {
                list.Add(GetSingleValue(t, ref head));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Head enters at BegCollection and leaves at the matching EndCollection.
        /// </summary>
        private static Collection GetCollection(ref IppAttribute head)
        {
            var collection = new Collection();
            while (true)
            {
                head = head.NextValue;
                if (head.Tag == IppAttributeTag.EndCollection)
                {
                    break;
                }

                // Head is on a MemberAttributeName node whose value bytes are the member name; its
                // first value node follows and gets that name in its copy.
                var collName = head.ValueRawBytes;
                head = head.NextValue;
                var attr = new IppAttribute(head, false) { NameRawBytes = collName };

                collection.Add(attr);

                // Later value nodes are copied into the member's own chain until a
                // MemberAttributeName or EndCollection appears at nesting depth zero. The counter
                // tracks nested Beg/End pairs so that inner members stay with the outer member.
                var pendingCollectionCount = attr.Tag == IppAttributeTag.BegCollection ? 1 : 0;
                while (pendingCollectionCount > 0 || (head.NextValue.Tag != IppAttributeTag.MemberAttributeName && head.NextValue.Tag != IppAttributeTag.EndCollection))
                {
                    IppAttribute nextAttr;
                    // Nodes are copied without links and relinked one by one, so the member chain
                    // ends at its last value instead of running on into the rest of the
                    // collection.
                    attr.NextValue = nextAttr = new IppAttribute(head = head.NextValue, false);
                    attr = nextAttr;
                    if (attr.Tag == IppAttributeTag.EndCollection)
                    {
                        pendingCollectionCount--;
                    }
                    if (attr.Tag == IppAttributeTag.BegCollection)
                    {
                        pendingCollectionCount++;
                    }
                }

            }
            return collection;
        }

        /// <summary>
        /// Clears the cached text because the dump depends on the whole chain.
        /// </summary>
        internal void SetNextValue(IppAttribute next)
        {
            NextValue = next;
            _text = null;
        }

        private static DateTimeOffset BytesToDateTimeOffset(byte[] bytes)
        {
            // Byte 7 holds tenths of a second, so 2 decodes to 200 ms; byte 8 holds the sign
            // character and bytes 9 and 10 the offset hours and minutes.
            var tz = new TimeSpan(bytes[9], bytes[10], 0);
            return new DateTimeOffset(BinaryReaderBE.ReadInt16(bytes, 0), bytes[2], bytes[3], bytes[4], bytes[5], bytes[6], bytes[7] * 100, bytes[8] == '-' ? tz.Negate() : tz);
        }

        private static byte[] DateTimeOffsetToBytes(DateTimeOffset dto)
        {
            var utcOffset = dto.Offset;
            var isNeg = utcOffset < TimeSpan.Zero;
            if (isNeg)
            {
                // The offset's sign goes into its own byte, so hours and minutes are stored as
                // magnitudes: -05:30 becomes '-', 5, 30.
                utcOffset = utcOffset.Negate();
            }
            return new byte[]
            {
                (byte)(dto.Year / 256), (byte)(dto.Year % 256),
                (byte)dto.Month, (byte)dto.Day, (byte)dto.Hour,
                (byte)dto.Minute, (byte)dto.Second, (byte)(dto.Millisecond / 100),
                (byte)(isNeg ? '-' : '+'), (byte)utcOffset.Hours, (byte)utcOffset.Minutes
            };
        }

        public override string ToString()
        {
            if (_text == null)
            {
                _text = InternalDump();
            }
            return _text;
        }

        private string InternalDump()
        {
            // Integers print as enum names when this attribute's name is registered; byte arrays
            // print as dash-separated hex; nested dumps come back as line arrays.
            Func<object, object> stringify = v =>
            {
                if (v is int i && KnownEnumTypes.TryGetValue(Name, out var t))
                {
                    return Convert.ToString(Enum.ToObject(t, i));
                }
                if (v is byte[] b)
                {
                    return BitConverter.ToString(b);
                }
                if (v is IppAttribute iv)
                {
                    return iv.Dump().Split(new[] { "\r\n" }, StringSplitOptions.None);
                }
                if (v is Collection c)
                {
                    return c.Dump();
                }
                if (v is DateTimeOffset d)
                {
                    return d.ToString("o");
                }
                return Convert.ToString(v);
            };

            var dump = new List<string>();
            // A single value goes on one line as "[Tag] name:value"; a chain gets a header line
            // followed by the collection dumps or a braced list of values.
            if (NextValue == null)
            {
                dump.Add($"[{Tag}] {Name}:{stringify(GetValue<object>())}");
            }
            else
            {
                dump.Add($"[{Tag}] {Name}:");
                var values = GetMultipleValues(typeof(object));
                if (values.All(x => x is Collection))
                {
                    foreach (Collection c in values)
                    {
                        dump.AddRange(c.Dump());
                    }
                }
                else
                {
                    dump.Add("{");
                    foreach (var attr in values)
                    {
                        var value = stringify(attr);
                        if (value is string[] arr)
                        {
                            dump.AddRange(arr);
                        }
                        else
                        {
                            dump.Add("  " + value);
                        }
                    }
                    dump.Add("}");
                }
            }
            // Each line gets two more leading spaces, so every nesting level indents by two.
            return "  " + string.Join("\r\n  ", dump);
        }
    }
}
