/*
 * Wraps a LINQ-to-XML element so that callers can walk and read XML without checking for missing
 * nodes. When the wrapped element is absent, lookups return an empty Element, an empty list or
 * null instead of throwing, so calls can be chained. Child names are looked up in the default
 * namespace of the element being searched. Value and attribute readers turn text into nullable
 * numbers or booleans and log text they cannot parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Janus.Debug;
using Janus.Utils;

using Boolean = Janus.Utils.Boolean;

using Crestron.SimplSharp.CrestronXmlLinq;


namespace Janus.Xml
{
	/// <summary>
	/// Xml.Element
	/// </summary>
	internal class Element
	{
		protected static readonly Debug.Debug DBG = new Debug.Debug(typeof (Element).FullName);

		/// <summary>
		/// A null here marks an empty wrapper, which IsNull reports; the parameterless constructor
		/// leaves it null.
		/// </summary>
		private XElement _element;

		public Element() : this (false)
		{
			
		}

		public string Name
		{
			get { return _element.Name.ToString(); }
		}

		/// <summary>
		/// The flag is not used, and nothing is set here.
		/// </summary>
		public Element(bool enableDebug)
		{
		}

		public Element(string key) : this()
		{
			_element = new XElement(key);
		}

		public Element(string key, string value) : this()
		{
			_element = new XElement(key);
			_element.Value = value;
		}

		public Element(string key, bool value) : this()
		{
			_element = new XElement(key);
			// Stores "true" or "false" in lower case rather than "True" or "False".
			_element.Value = value.ToString().ToLower();
		}

		public Element(string key, List<Element> values) : this()
		{
			_element = new XElement(key);
			_element.Name = key;
			// Each child's wrapped XElement becomes a child of the new element.
			_element.Add(values.Select(el => el.GetXElement()).ToList());
		}

		public Element(XElement element) : this()
		{
			_element = element;
		}

		public static Element Parse(string xml)
		{
			return new Element(XElement.Parse(xml));
		}

		/// <summary>
		/// Follows a dotted path one child at a time, taking the first match at each step; for
		/// example, "a.b" finds the first child "a" and then its first child "b". If any step is
		/// missing, the result is an empty Element.
		/// </summary>
		public Element GetElement(string fullName)
		{
			if (IsNull())
			{
				return new Element();
			}

			XElement walkingElement = null;
			// The namespace of the starting element is applied to every step of the path,
			// including steps deeper in the tree.
			XNamespace ns = _element.GetDefaultNamespace();

			foreach (string s in fullName.Split('.'))
			{
				if (walkingElement == null)
				{
					walkingElement = _element.Element(ns + s);
				}
				else
				{
					walkingElement = walkingElement.Element(ns + s);
				}
			}

			if (walkingElement == null)
			{
				return new Element();
			}

			return new Element(walkingElement);
		}

		public List<Element> GetElementList(string name)
		{
			if (IsNull())
			{
				return new List<Element>();
			}

			// Only direct children with this name in the default namespace are returned, in
			// document order.
			return _element.Elements(_element.GetDefaultNamespace() + name)
				.Select((xElement) => new Element(xElement))
				.ToList();
		}

		/// <summary>
		/// Like GetElementList(), but without a name. This
		/// will get all the elements
		/// </summary>
		/// <returns></returns>
		public List<Element> GetElementList()
		{
			if (IsNull())
			{
				return new List<Element>();
			}

			// All direct children are returned, whatever their name or namespace.
			return _element.Elements()
				.Select((xElement) => new Element(xElement))
				.ToList();
		}

		/// <summary>
		/// Returns the element's text, which includes the text of all its descendants; an empty
		/// wrapper gives null.
		/// </summary>
		private string GetValue()
		{
			if (IsNull())
			{
				DBG.d("Cannot get value from null");
				return null;
			}

			return _element.Value;
		}

		public string GetValueAsString()
		{
			return GetValue();
		}

		public int? GetValueAsInt()
		{
			string valueAsString = GetValue();

			if (valueAsString == null)
			{
				DBG.d("Unable to parse null as int");
				return null;
			}

			// Null is returned both for a missing value and for text that cannot be parsed, so
			// callers cannot tell the two apart.
			int? parsed = Janus.Utils.Int.ParseOrNull(valueAsString);
			if (parsed == null)
			{
				DBG.d("Unable to parse \"" + valueAsString + "\" as int");
			}
			return parsed;
		}

		public ushort? GetValueAsUInt16()
		{
			string valueAsString = GetValue();

			if (valueAsString == null)
			{
				DBG.d("Unable to parse null as uint16");
				return null;
			}

			ushort? parsed = Janus.Utils.UInt16.ParseOrNull(valueAsString);
			if (parsed == null)
			{
				DBG.d("Unable to parse \"" + valueAsString + "\" as uint16");
			}
			return parsed;
		}

		public long? GetValueAsLong()
		{
			string s = GetValue();

			if (s == null)
			{
				DBG.d("Unable to parse null as long");
				return null;
			}

			long? parsed = Janus.Utils.Long.ParseOrNull(s);
			if (parsed == null)
			{
				DBG.d("Unable to parse \"" + s + "\" as long");
			}
			return parsed;
		}

		public bool? GetValueAsBoolean()
		{
			string s = GetValue();

			if (s == null)
			{
				DBG.d("Unable to parse null as bool");
				return null;
			}

			bool? parsed = Boolean.ParseOrNull(s);
			if (parsed == null)
			{
				DBG.d("Unable to parse \"" + s + "\" as bool");
			}
			return parsed;
		}

		/// <summary>
		/// Attributes are matched by plain name without a namespace; a missing element, a null key
		/// or a missing attribute all give null.
		/// </summary>
		public string GetAttribute(string attributeKey)
		{
			if (IsNull() || attributeKey == null)
			{
				return null;
			}

			XAttribute attr = _element.Attribute(attributeKey);
			if (attr == null)
			{
				DBG.d(string.Format("Unable to get attribute \"{0}\" from element \"{1}\"", attributeKey, (Name ?? "null")));
				return null;
			}

			return attr.Value;
		}

		public int? GetAttributeAsInt(string attributeKey)
		{
			string val = GetAttribute(attributeKey);
			if (val == null)
			{
				DBG.d("Unable to parse null as int");
				return null;
			}

			int? parsed = Janus.Utils.Int.ParseOrNull(val);
			if (parsed == null)
			{
				DBG.d("Unable to parse \"" + val + "\" as int");
			}
			return parsed;
		}

		public bool? GetAttributeAsBool(string attributeKey)
		{
			string val = GetAttribute(attributeKey);
			if (val == null)
			{
				DBG.d("Unable to parse null as bool");
				return null;
			}

			bool? parsed = Boolean.ParseOrNull(val);
			if (parsed == null)
			{
				DBG.d("Unable to parse \"" + val + "\" as bool");
			}
			return parsed;
		}

		public void SetAttribute(string key, string value)
		{
			if (IsNull()) return;

			// With a null value, SetAttributeValue removes the attribute instead of setting it.
			_element.SetAttributeValue(key, value);
		}

		public void SetValue(string key, Element value)
		{

		}

		public XElement GetXElement()
		{
			return _element;
		}

		public override string ToString()
		{
			var doc = new XDocument();
			// The wrapped element is placed in a new document so that the result is the document's
			// text.
			doc.Add(_element);

			return doc.ToString();
		}


		/// <summary>
		/// ONLY FOR UNIT TESTING
		/// Add an Element to the inner XElement
		/// </summary>
		/// <param name="el"></param>
		public void Add(Element el)
		{
			// Adding to an empty wrapper does nothing.
			if (IsNull()) return;
			_element.Add(el.GetXElement());
		}

		public bool IsNull()
		{
			return _element == null;
		}
	}
}
