/*
 * Builds an XmlSchema step by step from Start and End callbacks for the groups and items of a type
 * tree, visited depth first. Each non-global group becomes an element with an anonymous complex
 * type. Its sequence, choice or all particle is pushed on a stack so that later children attach to
 * it. A global group or item is defined once, as a named global type or a top-level element, and
 * is referenced by name after that. Three stacks and two flags track whether the walk is in the
 * main tree, inside a global definition, or inside a reused global group whose contents are
 * skipped, so StartGroup and EndGroup calls must be balanced.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Collections;

namespace Dortalix.SchemaExport
{
	public partial class XmlSchemaBuilder
	{
		private TypeTreeParser m_Parser;
		private XmlSchema m_Schema;

		/// <summary>
		/// Keys are HType strings of global groups and items that already have a definition;
		/// StartGroup and StartItem both check it, so each HType is defined once.
		/// </summary>
		private XmlGlobalTypes m_GlobalTypes;

		// Type stack
		private Stack m_TypeStack;
		/// <summary>
		/// Particles of the groups open inside a global type definition; used instead of
		/// m_TypeStack while m_InsideGlobal is set, so children land in the named type and not in
		/// the main tree.
		/// </summary>
		private Stack m_GlobalTypeStack;
		/// <summary>
		/// Holds one HType string per group opened since entering a global group whose type already
		/// exists; its depth tells EndGroup when the skipped region ends.
		/// </summary>
		private Stack m_AlreadyDefinedTypeStack;
		/// <summary>
		/// Every id handed out so far, searched by CreateUniqueId.
		/// </summary>
		private ArrayList m_IdList;

		private bool m_InsideGlobal;
		/// <summary>
		/// While true, groups and items add no content of their own, because the reused type
		/// already holds it.
		/// </summary>
		private bool m_InsideAlreadyDefined;

		public XmlSchemaBuilder(TypeTreeParser parser)
		{
			m_Parser = parser;
			m_Schema = new XmlSchema();
			m_TypeStack = new Stack();
			m_GlobalTypeStack = new Stack();
			m_AlreadyDefinedTypeStack = new Stack();
			m_IdList = new ArrayList();

			m_GlobalTypes = new XmlGlobalTypes();

			m_InsideGlobal = false;
			m_InsideAlreadyDefined = false;
		}


		/// <summary>
		/// Undoes the push made by the matching StartGroup, testing the modes in the same priority:
		/// skipped region first, then global definition, then main tree.
		/// </summary>
		public void EndGroup(Group group)
		{
			//this is for the end of a type(AlreadyDefined)
			if(m_InsideAlreadyDefined)
			{
				if(m_AlreadyDefinedTypeStack.Count != 0)
					m_AlreadyDefinedTypeStack.Pop();

				if(m_AlreadyDefinedTypeStack.Count == 0)
					m_InsideAlreadyDefined = false;


			}
			//this is for the end of a global Group
			else if(m_InsideGlobal)
			{
				if(m_GlobalTypeStack.Count != 0)
					m_GlobalTypeStack.Pop();

				if(m_GlobalTypeStack.Count == 0)
					m_InsideGlobal = false;
			}
			//normal end of group
			else
			{
				// Global groups never push onto m_TypeStack, so only non-global ones are popped
				// here.
				if (m_TypeStack.Count != 0 && !group.IsGlobal)
					m_TypeStack.Pop();
			}

		}

		public void EndItem(Item item)
		{
		}

		public void StartGroup(Group group)
		{
			Stack currentStack;
			if(m_InsideGlobal)
				currentStack = m_GlobalTypeStack;
			else
				currentStack = m_TypeStack;

			// A global group whose HType is already defined starts a skipped region, and every
			// group nested in it is counted on m_AlreadyDefinedTypeStack.
			if(group.IsGlobal)
			{
				if(m_GlobalTypes.Contains(group.HType.ToString()))
					m_InsideAlreadyDefined = true;
			}

			if(m_InsideAlreadyDefined)
			{
				m_AlreadyDefinedTypeStack.Push(group.HType.ToString());
			}

			// True only for a global group nested inside another global definition; it is computed
			// before m_InsideGlobal is set further down.
			bool isGlobalGroup = false;
			if(m_InsideGlobal && group.IsGlobal)
				isGlobalGroup = true;

			//create an element for the group
			if(!group.IsGlobal && !m_InsideAlreadyDefined)
			{
				XmlSchemaElement elementDef;

				ushort hType = group.HType;
				// The element gets a name unique among its siblings, and its HType as the id.
				elementDef = CreateElement(group, CreateUniqueName(group.TypeName, hType.ToString()), null, null
					, null, hType.ToString(), true);

				//add the element
				if(m_GlobalTypeStack.Count == 0 && m_TypeStack.Count==0)
					m_Schema.Items.Add(elementDef);
				else if(currentStack.Count == 0 && group.IsGlobal) 
					m_Schema.Items.Add(elementDef);
				else if(currentStack.Count != 0)
					((XmlSchemaGroupBase)currentStack.Peek()).Items.Add(elementDef);

				XmlSchemaComplexType complexTypeDef;
				complexTypeDef = CreateComplexType(group, null, null);
				elementDef.SchemaType = complexTypeDef;

				XmlSchemaGroupBase groupDef;
				groupDef = CreateParticle(group);
				complexTypeDef.Particle = groupDef;

				// Pushed so that the following StartItem and StartGroup calls add their elements
				// to this particle until EndGroup pops it.
				currentStack.Push(groupDef);
			}
			else  //global group
			{
				XmlSchemaElement elementDef;

				ushort hType = group.HType;
				// Names follow TypeName_HType and TypeName_HType_Type, e.g. Header with HType 12
				// gives element Header_12 of type Header_12_Type, matching the named complex type
				// made below.
				elementDef = CreateElement(group, group.TypeName + "_" + group.HType.ToString(), null, group.TypeName + "_" + hType + "_Type"
					, null, hType.ToString(), true);

				if(m_InsideAlreadyDefined)
				{
					// Only the outermost reused group gets an element, typed by the existing
					// definition; groups nested inside it have a depth above 1 and add nothing.
					if(m_AlreadyDefinedTypeStack.Count == 1)
						((XmlSchemaGroupBase)currentStack.Peek()).Items.Add(elementDef);
				}
				else  //a new "zeroth" item tree 
				{
					// Set before the particle is pushed, so that the group's children are routed
					// to m_GlobalTypeStack.
					m_InsideGlobal = true;
					if(isGlobalGroup == true)
						((XmlSchemaGroupBase)currentStack.Peek()).Items.Add(elementDef);

					if(m_GlobalTypes.Contains(group.HType.ToString()) == false)
					{
						XmlSchemaComplexType complexTypeDef;
						// The named complex type goes to the schema root, its HType is recorded,
						// and its particle is pushed so that the group's children fill the global
						// definition.
						complexTypeDef = CreateComplexType(group, group.TypeName + "_" + group.HType.ToString() + "_Type", group.HType.ToString());
						m_Schema.Items.Add(complexTypeDef);

						XmlSchemaGroupBase groupDef;
						groupDef = CreateParticle(group);
						complexTypeDef.Particle = groupDef;
						m_GlobalTypes.Add(group.HType.ToString());
						m_GlobalTypeStack.Push(groupDef);
					}

					//add the element
					if(isGlobalGroup == false)
					{
						// currentStack was chosen before m_InsideGlobal was set, so here it is the
						// main-tree stack; if it is empty, the element goes to the root after its
						// complex type.
						if(currentStack.Count == 0)
							m_Schema.Items.Add(elementDef);
						else
							((XmlSchemaGroupBase)currentStack.Peek()).Items.Add(elementDef);
					}
				}
			}
		}

		/// <summary>
		/// Does nothing inside a reused global group. A global item is defined once as a top-level
		/// element and then referenced; a non-global item becomes a local element.
		/// </summary>
		public void StartItem(Item item)
		{
			if(!m_InsideAlreadyDefined)
			{
					Stack currentStack;
					if(m_InsideGlobal)
						currentStack = m_GlobalTypeStack;
					else
						currentStack = m_TypeStack;

					// An item outside any open group is added to the schema root only while the
					// root holds at most one item.
					XmlSchemaElement element;
					if(item.IsGlobal)
					{
						//create an element definition for the item
						if(m_GlobalTypes.Contains(item.HType.ToString()) == false)
						{
							ushort hType = item.HType;
							// The definition element gets no cardinality, because the occurrence
							// limits belong on the referencing element created next.
							element = CreateElement(item, item.TypeName + "_" + hType.ToString(), null, item.GetItemType() 
								, XmlSchema.Namespace, item.HType.ToString(), false); 
							m_Schema.Items.Add(element);
					
							m_GlobalTypes.Add(item.HType.ToString());
						}

						//create an element reference
						ushort refHType = item.HType;
						element = CreateElement(item, null, item.TypeName + "_" + refHType.ToString(), null 
							, null, null, true);
					}
					else
					{
						//create an element
						ushort hType = item.HType;
						// CreateElement swaps in a restricted simple type when the item has
						// facets.
						element = CreateElement(item, CreateUniqueName(item.TypeName, hType.ToString()), null, item.GetItemType() 
							, XmlSchema.Namespace, item.HType.ToString(), true);
					}

					//add the element
					if(currentStack.Count != 0)
						((XmlSchemaGroupBase)currentStack.Peek()).Items.Add(element);
					else if(m_Schema.Items.Count == 0 || m_Schema.Items.Count ==1)
					m_Schema.Items.Add(element);
			}
		}

		public void StartTypeTree()
		{
		}

		/// <summary>
		/// Compiles the finished schema; what it finds is reported through SchemaValidation.
		/// </summary>
		public void EndTypeTree()
		{
			m_Schema.Compile(new ValidationEventHandler(SchemaValidation));
		}

		public void OptimizeSchema()
		{
		}

		public XmlSchema Schema
		{
			get {
				return m_Schema;
			}
		}


		/// <summary>
		/// Static, so it is shared by all builders and runs, and the shown code never resets it.
		/// </summary>
		private static bool m_HasWarnings = false;

		/// <summary>
		/// Fits the ValidationEventHandler signature; messages beginning "Duplicate id attribute."
		/// are dropped without setting the flag.
		/// </summary>
		public static void SchemaValidation(object sender, ValidationEventArgs ev )
		{
			if (!ev.Message.StartsWith("Duplicate id attribute."))
			{
			  m_HasWarnings = true;
			  Console.WriteLine("Warning: {0}", ev.Message);
			}
		}

		/// <summary>
		/// Any subclass other than sequence, choice or unordered yields null.
		/// </summary>
		private XmlSchemaGroupBase CreateParticle(Group group)
		{
			XmlSchemaGroupBase particle = null;

			switch(group.GroupSubClass)
			{
				case Group.GroupSubClasses.SubClass_Sequence:
					particle = new XmlSchemaSequence();
					break;
				case Group.GroupSubClasses.SubClass_Choice:
					particle = new XmlSchemaChoice();
					break;
				case Group.GroupSubClasses.SubClass_Unordered:
					particle = new XmlSchemaAll();
					break;
				default:

					//not supported yet
					break;

			}

			return particle;
		}

		
		/// <summary>
		/// Derives the simple type TypeName_HType_Type and appends it to the schema root. It
		/// returns null when either argument is null, or when building the content throws, after a
		/// warning. Other subclasses leave Content unset.
		/// </summary>
		private XmlSchemaSimpleType CreateSimpleType(Item type, XmlQualifiedName baseTypeName)
		{
			if(type != null && baseTypeName != null)
			{
				XmlSchemaSimpleType schemaType = new XmlSchemaSimpleType();

				try
				{
					schemaType.Name = EncodeName(type.TypeName + "_" + type.HType + "_Type");

					switch(type.ItemSubClass)
					{
						case Item.ItemSubClasses.SubClass_Number:
							CreateNumericalType(type, schemaType, baseTypeName);
							break;
						case Item.ItemSubClasses.SubClass_Text:
						case Item.ItemSubClasses.SubClass_Syntax:
							CreateStringType(type, schemaType);
							break;
						case Item.ItemSubClasses.SubClass_DateTime:
							CreateDateTimeType(type, schemaType);
							break;
					}
				}
				catch(Exception e)
				{
					m_HasWarnings = true;
					Console.WriteLine("Warning: {0}", e.Message);
					return null;
				}

				m_Schema.Items.Add(schemaType);

				return schemaType;
			}
			return null;
		}

		/// <summary>
		/// Only fixes the item's built-in type as the base; no facets are added here.
		/// </summary>
		private void CreateNumericalType(Item type, XmlSchemaSimpleType schemaType, XmlQualifiedName baseTypeName)
		{
			XmlSchemaSimpleTypeRestriction restriction = new XmlSchemaSimpleTypeRestriction();
			restriction.BaseTypeName = baseTypeName;

			schemaType.Content = restriction;
		}

		/// <summary>
		/// Restricts xs:string to the item's values, one enumeration facet for each.
		/// </summary>
		private unsafe void CreateStringType(Item type, XmlSchemaSimpleType schemaType)
		{
			XmlSchemaSimpleTypeRestriction restriction = new XmlSchemaSimpleTypeRestriction();
			restriction.BaseTypeName = new XmlQualifiedName("string", XmlSchema.Namespace);

			for(int i = 0; i < type.RestrictionCount; i++)
			{
				XmlSchemaEnumerationFacet facet = new XmlSchemaEnumerationFacet();
				facet.Value = new string((sbyte*)type[i]);
				restriction.Facets.Add(facet);
			}

			schemaType.Content = restriction;
		}

		private void CreateDateTimeType(Item type, XmlSchemaSimpleType schemaType)
		{
			XmlSchemaSimpleTypeRestriction restriction = new XmlSchemaSimpleTypeRestriction();

			restriction.BaseTypeName = new XmlQualifiedName("dateTime", XmlSchema.Namespace);

			schemaType.Content = restriction;

		}


		/// <summary>
		/// With no name the type stays anonymous, so it can be nested in an element; any id is made
		/// unique.
		/// </summary>
		private XmlSchemaComplexType CreateComplexType(Type type, string name, string id)
		{
			XmlSchemaComplexType complexType = new XmlSchemaComplexType();
			
			if(name != null)
				complexType.Name = EncodeName(name);

			if(id != null)
				complexType.Id = CreateUniqueId(id);

			return complexType;
		}

		private XmlSchemaElement CreateElement(Type type, string name, string refName, string typeName, string typeNamespace, string id, bool setCardinality)
		{
			XmlSchemaElement element = new XmlSchemaElement();

			if(name != null)
			{
				element.Name = EncodeName(name);
			}
			
			if(setCardinality)
			{
				// Max 0 means unbounded. Max 1 and Min 1 equal the schema default and are left
				// unset. For example, Max 5 and Min 0 give maxOccurs 5 and minOccurs 0.
				if(type.Max == 0)
					element.MaxOccursString = "unbounded";
				else if(type.Max != 1)
				{
					element.MaxOccurs = type.Max;
				}

				if(type.Min != 1)
				{
					element.MinOccurs = type.Min;
				}
			}
			// Reference names carry no namespace, matching the top-level item elements built in
			// StartItem.
			if(refName != null)
				element.RefName = new XmlQualifiedName(EncodeName(refName));

			if (typeName != null)
			{
				if(typeNamespace != null)
				{
					XmlQualifiedName schemaTypeName = new XmlQualifiedName(EncodeName(typeName), typeNamespace);
					// A built-in XSD type with facets is replaced by a derived simple type,
					// referenced by its unqualified name; the built-in type stays if that one can't
					// be built.
					if(typeNamespace.Equals(XmlSchema.Namespace) && type.HasFacets)
						{
							XmlSchemaSimpleType schemaType = CreateSimpleType((Item)type, schemaTypeName);
							element.SchemaTypeName = schemaType != null ? new XmlQualifiedName(schemaType.Name) : schemaTypeName;
						}
					else
							element.SchemaTypeName = schemaTypeName;

				}
				else
					element.SchemaTypeName = new XmlQualifiedName(EncodeName(typeName));
			}

			if(id != null)
				element.Id = CreateUniqueId(id);

			return element;
		}

		/// <summary>
		/// Escapes what an XML name may not hold, so any type name can name an element or a type.
		/// A name that is already escaped comes back as it is.
		/// </summary>
		private string EncodeName(string name)
		{
			return XmlConvert.EncodeLocalName(XmlConvert.DecodeName(name));
		}

		/// <summary>
		/// Checks only the direct element children of the top particle, comparing their names with
		/// the encoded name. On a clash it appends the id: Amount with id 12 becomes Amount12.
		/// </summary>
		private string CreateUniqueName(string name, string id)
		{
			Stack currentStack;
			if(m_InsideGlobal)
				currentStack = m_GlobalTypeStack;
			else
				currentStack = m_TypeStack;

			if(currentStack == null || currentStack.Count == 0 || ((XmlSchemaGroupBase)currentStack.Peek()) == null)
				return EncodeName(name);

			XmlSchemaGroupBase groupDef = (XmlSchemaGroupBase)currentStack.Peek();

			System.Xml.Schema.XmlSchemaObjectEnumerator e = groupDef.Items.GetEnumerator();

			if(e.MoveNext())
			{
				do
				{
					if(e.Current.GetType().Equals(typeof(XmlSchemaElement)))
					{
						XmlSchemaElement tempElement = (XmlSchemaElement)e.Current;
						if(tempElement.Name != null && tempElement.Name.Length != 0 
							&& tempElement.Name.CompareTo(EncodeName(name)) == 0)
						{
							return EncodeName(name) + id;
						}
					}
				}
				while(e.MoveNext());
			}


			return EncodeName(name); //we did not find a duplicate
		}

		/// <summary>
		/// Prepends "x" until the id is unused: "12" becomes "x12", or "xx12" if that is taken. The
		/// prefix also keeps a bare number from starting with a digit, which an XML ID may not.
		/// </summary>
		private string CreateUniqueId(string id)
		{
			do
			{
				id = "x" + id;
			}
			while(m_IdList.Contains(id));

			m_IdList.Add(id);

			return id;
		}

	}


}
