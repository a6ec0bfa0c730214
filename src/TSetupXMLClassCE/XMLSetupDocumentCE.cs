using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Collections;
using System.Reflection;

namespace TSetupXMLClassCE
{
	/// <summary>
	/// Wraps one XML setup script. Call Load first; the other members use m_Document, TSetupNode
	/// and the command enumerator that Load sets.
	/// </summary>
	public class XMLSetupDocumentCE
	    {
		// Document type to load
		public XmlDocument m_Document;

		// Schema to validate the document
		XmlSchemaSet SchemaSet;

		// Pointer to location in document of TSetup command
		public XmlNode		TSetupNode;
		// Pointer to the locaton in document of CommandList
		IEnumerator			m_CommandEnumerator;

		// Call back to make user aware of document loading problems.
		public delegate void ValidateDelegate(object sender, ValidationEventArgs args);
		/// <summary>
		/// Passed to the reader as its validation handler. Replacing it stops ValidationErrors from
		/// being filled.
		/// </summary>
		public ValidateDelegate DocumentValidate;

		// Exposed properties gathered during document loading
		public Exception		DocumentLoadException;
		/// <summary>
		/// Stays null when the last load raised no validation events; otherwise it holds one
		/// "Line:x Column:y message" string per event.
		/// </summary>
		public ArrayList 		ValidationErrors;

		/// <summary>
		/// Default constructor.  Sets the DocumentValidate delegate to a default
		/// handler that collects validation errors.
		/// </summary>
		public XMLSetupDocumentCE() : base()
		    {
			// Create default validation delegate
			DocumentValidate = new ValidateDelegate(this.DocumentValidateMethod);
		    }

		/// <summary>
		/// Loads an XML Setup document.  This will set the TSetupNode to the zero'th 
		/// occurance of the TSetup node in the document, and set up a CommandList
		/// enumerator.
		/// </summary>
		/// <param name="filename">
		/// Fully qualified file path.
		/// </param>
		/// <returns></returns>
		public bool Load(string filename)
		{
			// Try to open the document
			m_Document = InternalLoad(filename);

			if (null != m_Document)
				{
					try
					{
						XmlNodeList nl;

						nl = m_Document.GetElementsByTagName("TSetup");
						// Only the first TSetup element is used. If there is none, TSetupNode is
						// null, GetSetupNode throws, and the catch below makes Load return false.
						TSetupNode = nl.Item(0);

						// Set up enumerator
						XmlNode cmdnode = GetSetupNode("CommandList");
						// The enumerator starts before the first child, so call GetNextCommand
						// before reading the current command. A missing CommandList gives a null
						// cmdnode, which is also caught below.
						m_CommandEnumerator = cmdnode.ChildNodes.GetEnumerator();
					}
					catch (Exception e)
					{
						DocumentLoadException = e;
						m_Document = null;
					}
				}

			if (null == m_Document)
			{
				m_CommandEnumerator = null;

				SchemaSet = null;
				return false;
			}

			return true;
		}

		XmlDocument InternalLoad(string filename)
		{
		    XmlDocument doc = null;

			// The schema is built once and then reused by later loads, including Include. Its file
			// is not looked up again after that.
			if (null == SchemaSet)
			{
				// Try to get the .xsd file
				string directory = Path.GetDirectoryName(filename);

				// Search order: the script's own folder first, then the working directory, then
				// the folder the running assembly was loaded from.
				string path = directory + "\\TSetup.xsd";
				if (false == System.IO.File.Exists(path))
				{
					// Couldn't find single schema file for .xml file so see if there
					// is one in the working directory
					path = "TSetup.xsd";

					if (false == System.IO.File.Exists(path))
					{
						// No is there one where this program was launched from
						directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
						path = directory + "\\TSetup.xsd";
					}
				}

				// Try to create a schema
				try
				{
					SchemaSet = new XmlSchemaSet();
					SchemaSet.Add(null, path);
					SchemaSet.Compile();
				}
				catch
				{
					// With no usable schema, the document is still read, but schema checks are
					// skipped.
					SchemaSet = null;
				}
			}

		    XmlReader reader = null;
		    try
		        {
		        // Get settings and enable on the fly validation
		        XmlReaderSettings settings = new XmlReaderSettings();
		        settings.Schemas = SchemaSet;
		        settings.ValidationType = ValidationType.Schema;
		        settings.ValidationEventHandler += new ValidationEventHandler(DocumentValidate);

		        // Create document and reader
		        doc = new XmlDocument();
		        reader = XmlReader.Create(filename, settings);

		        // Assume there are no errors
		        ValidationErrors = null;

		        // Validation problems are reported through DocumentValidate and do not stop the
		        // load. Only reader or parse exceptions end up in the catch.
		        doc.Load(reader);
		        }
		    catch (Exception e)
		        {
		        DocumentLoadException = e;
		        doc = null;
		        }

		    if (reader != null)
		        {
		        reader.Close();
		        }

		    return doc;
		    }

		/// <summary>
		/// Saves this XMLSetupDocument to an XML file
		/// </summary>
		/// <param name="sFileName"></param>
		/// <returns></returns>
		public bool Save(string sFileName)
		    {
			if (m_Document == null)
			{
				return false;
			}

			XmlWriter writer = null;

			bool	  rc = true;

			try
			    {
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.Indent = true;
				writer = XmlWriter.Create(sFileName, settings);
				// Writes the document's children, including any XML declaration, but no extra
				// wrapper.
				m_Document.WriteContentTo(writer);
			    }
			catch (Exception e)
			    {
				// Save failures share this field with load failures.
				DocumentLoadException = e;
				rc = false;
			    }

			if (null != writer)
			    {
				writer.Close();
			    }

			return rc;
		    }

		void DocumentValidateMethod(object sender, ValidationEventArgs args)
		{
			if (null == ValidationErrors)
			{
				ValidationErrors = new ArrayList(10);
			}

			ValidationErrors.Add(String.Format("Line:{0} Column:{1} {2}", args.Exception.LineNumber, args.Exception.LinePosition, args.Message));
		}

		/// <summary>
		/// Return the current command node
		/// </summary>
		/// <returns></returns>
		public XmlNode GetCurrentCommandNode()
		{
			// Throws if the enumerator has not been advanced yet, or has run past the end.
			return (XmlNode)m_CommandEnumerator.Current;
		}
			
		/// <summary>
		/// Returns the name of the current command node
		/// </summary>
		/// <returns></returns>
		public string GetCurrentCommand()
		{
			return ((XmlNode)m_CommandEnumerator.Current).Name;
		}

		/// <summary>
		/// Returns the InnerText of the current command node
		/// </summary>
		/// <returns></returns>
		public string GetCurrentCommandText()
		{
			return ((XmlNode)m_CommandEnumerator.Current).InnerText;
		}
		
		/// <summary>
		/// Returns the name of the next command node.  If at the end
		/// of the command node list return null, which is also the end
		/// of command processing.
		/// </summary>
		/// <returns></returns>
		public string GetNextCommand()
		{
			// Whitespace, comment and other non-element children are skipped, so only element
			// names come back.
			while (m_CommandEnumerator.MoveNext())
			{
				XmlNode node = (XmlNode)m_CommandEnumerator.Current;

				// Skip returns, linefeeds, and all other non command characters.
				if (node.NodeType == XmlNodeType.Element)
				{
					return node.Name;
				}
			}

			return null;
		}

		public void ResetCommand()
		{
			// Puts the enumerator back before the first command. GetNextCommand must be called
			// again before any Current-based call.
			m_CommandEnumerator.Reset();
		}


		/// <summary>
		/// Given the name of an element in the TSetup node return the XmlNode
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public XmlNode GetSetupNode(string name)
		{
			// Requires a successful Load, because TSetupNode is dereferenced without a check.
			// Returns the first child with a matching name.
			if (false == TSetupNode.HasChildNodes)
			{
				return null;
			}

			XmlNode retvalue = null;
			foreach (XmlNode iNode in TSetupNode.ChildNodes)
			{
				if (iNode.Name == name)
				{
					retvalue = iNode;
					break;
				}
			}

			return retvalue;
		}

		/// <summary>
		/// Locates a command element in the TSetup node and returns the InnerText.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public string GetSetupParameter(string name)
		{
			XmlNode node = GetSetupNode(name);

			if (null == node)
			{
				return null;
			}
			return node.InnerText;
		}

		/// <summary>
		/// Given the name of an element in the current command node return the string of the parameter
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public string GetCommandParameter(string name)
		{
			Object oReturn = GetCommandElement(name);

			if (null == oReturn)
			{
				return null;
			}
			return Convert.ToString(oReturn);
		}

		/// <summary>
		/// Given the name of an element in the current command node return an object of the correct type
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public Object GetCommandElement(string name)
		{
			// Parameter values are returned as a string, a uint, a byte[] or a string[], depending
			// on which typed child element wraps them.
			if (false == GetCurrentCommandNode().HasChildNodes)
			{
				return null;
			}

			Object retvalue = null;
			XmlNode iNode = null;
			foreach (XmlNode node in GetCurrentCommandNode().ChildNodes)
			{
				if (node.Name == name)
				{
					iNode = node;
					break;
				}
			}

			if (null != iNode)
			{
				if (true == iNode.HasChildNodes)
				{
					foreach (XmlNode node in iNode.ChildNodes)
					{
						if (node.NodeType == XmlNodeType.Text)
						{
							// When an element has several text pieces or typed children, the last
							// one read wins.
							retvalue = node.InnerText;
						}
						else if (node.NodeType == XmlNodeType.Element)
						{
							if (node.Name == "String")
							{
								if (true == node.HasChildNodes)
								{
									foreach (XmlNode node2 in node.ChildNodes)
									{
										if (node2.NodeType == XmlNodeType.Text)
										{
											retvalue = node2.InnerText;
										}
									}
								}
							}
							else if (node.Name == "DWord")
							{
								if (true == node.HasChildNodes)
								{
									foreach (XmlNode node2 in node.ChildNodes)
									{
										if (node2.NodeType == XmlNodeType.Text)
										{
											// Throws for text that is not an unsigned 32-bit
											// number, for example "-1" or "4294967296".
											retvalue = UInt32.Parse(node2.InnerText);
										}
									}
								}
							}
							else if (node.Name == "Binary")
							{
								if (true == node.HasChildNodes)
								{
									ArrayList list = new ArrayList() ;
									foreach (XmlNode node2 in node.ChildNodes)
									{
										if ((node2.NodeType == XmlNodeType.Element) && (true == node2.HasChildNodes) && (node2.Name == "Value"))
										{

											foreach (XmlNode node3 in node2.ChildNodes)
											{
												if (node3.NodeType == XmlNodeType.Text)
												{
													// Only the first text node of each Value is used.
													// byte.Parse throws for anything outside 0..255, so
													// "256" fails.
													list.Add(byte.Parse(node3.InnerText));
													break;
												}
											}
										}
									}

									// An empty Binary list leaves any value read earlier unchanged
									// instead of giving an empty array.
									if (list.Count > 0)
									{
										byte[] byteArray = new byte[list.Count];
										int index = 0 ;

										foreach (byte b in list)
										{
											byteArray[index++] = b ;
										}

										retvalue = byteArray ;
									}
								}
							}
							else if ((node.Name == "MultiString") && (true == node.HasChildNodes))
							{
								ArrayList list = new ArrayList() ;
								foreach (XmlNode node2 in node.ChildNodes)
								{
									if ((node2.NodeType == XmlNodeType.Element) && (true == node2.HasChildNodes) && (node2.Name == "Value"))
									{

										foreach (XmlNode node3 in node2.ChildNodes)
										{
											if (node3.NodeType == XmlNodeType.Text)
											{
												list.Add(node3.InnerText);
												break;
											}
										}
									}
								}

								if (list.Count > 0)
								{
									string[] stringArray = new string[list.Count];
									int index = 0 ;

									foreach (string s in list)
									{
										stringArray[index++] = s ;
									}

									retvalue = stringArray ;
								}
							}
						}
					}
				}
				else
				{
					// An element with no children yields its InnerText, which is the empty string.
					retvalue = iNode.InnerText;
				}
			}


			return retvalue;
		}

		private void SetElementText(XmlNode xnElement, Object value)
		{
			XmlNode xnText = null;

			if (xnElement.HasChildNodes)
			{
				foreach (XmlNode node in xnElement.ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Text)
					{
						xnText = node;
						break;
					}
				}
			}

			if (null == xnText)
			{
				// Both branches store value.ToString(), so a uint 5 is written as "5". A null
				// value throws here.
				xnText = m_Document.CreateTextNode(value.ToString());
				xnElement.AppendChild(xnText);
			}
			else
			{
				xnText.Value = value.ToString();
			}
		}
	

		private void SetSubElement(XmlNode xnElement, string sType, Object value)
		{
			XmlNode xnSubElement = null;
			bool existingElement = false ;

			if (xnElement.HasChildNodes)
			{
				foreach (XmlNode node in xnElement.ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Element)
					{
						xnSubElement = node;
						// The element found is reused, so nothing is appended below.
						existingElement = true;
						break;
					}
				}
			}

			if (false == existingElement)
			{
				// Only used when the element had no child element. The first child element found
				// is reused whatever its name, so sType does not rename it.
				xnSubElement = m_Document.CreateElement(sType, xnElement.NamespaceURI);
			}

			SetElementText(xnSubElement, value);

			if (false == existingElement)
			{
				xnElement.AppendChild(xnSubElement);
			}
		}

		private void SetSubArray(XmlNode xnElement, string sType, Array array)
		{
			XmlNode xnSubElement = null;
			bool existingElement = false ;

			if (xnElement.HasChildNodes)
			{
				foreach (XmlNode node in xnElement.ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Element)
					{
						xnSubElement = node;
						existingElement = true;
						break;
					}
				}
			}

			if (false == existingElement)
			{
				xnSubElement = m_Document.CreateElement(sType, xnElement.NamespaceURI);
			}

			if (true == xnSubElement.HasChildNodes)
			{
				ArrayList oldItems = new ArrayList();
				// The old Value elements are collected first and removed afterwards, because
				// removing them while enumerating the children would disturb the loop. Text and
				// comments inside are kept.
				foreach (XmlNode iNode in xnSubElement)
				{
					if (iNode.NodeType == XmlNodeType.Element)
					{
						oldItems.Add(iNode);
					}
				}

				foreach (XmlNode iNode in oldItems)
				{
					xnSubElement.RemoveChild(iNode);
				}
			}

			// Honours non-zero lower bounds. A 3-element byte array gives three Value children
			// holding the decimal text of each byte.
			for (int index = array.GetLowerBound(0); index <= array.GetUpperBound(0); index++)
			{
				XmlNode xnItemElement = m_Document.CreateElement("Value", xnElement.NamespaceURI);
				SetElementText(xnItemElement, array.GetValue(index));
				xnSubElement.AppendChild(xnItemElement);
			}

			if (false == existingElement)
			{
				xnElement.AppendChild(xnSubElement);
			}
		}

		/// <summary>
		/// Adds, or modifies the respective child element in the CommandXml element with the 
		/// name and values specified.  name
		/// is the name of the element to set.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="values"></param>
		public void SetCommandElement(string name, Object values)
		{
			XmlNode xnCommandXml = GetCurrentCommandNode();

			XmlNode xnElement = null;

			bool existingElement = false;
			bool dataElement = false;

			if (xnCommandXml.HasChildNodes)
			{
				foreach (XmlNode node in xnCommandXml.ChildNodes)
				{
					if (node.Name == name)
					{
						xnElement = node;
						existingElement = true;
						break;
					}
				}
			}

			if (false == existingElement)
			{
				xnElement = m_Document.CreateElement(name, xnCommandXml.NamespaceURI);
				// A newly created element gets typed children only when the value is an array. A
				// plain string or uint becomes bare text.
				dataElement = (values is Array);
			}
			else
			{
				foreach (XmlNode node in xnElement.ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Element)
					{
						// An existing element is treated as typed only if its first child element
						// is one of the four known type names.
						if ((node.Name == "Binary") || (node.Name == "DWord") || (node.Name == "String") || (node.Name == "MultiString"))
						{
							dataElement = true;
						}
						break;
					}
				}
			}

			if (false == dataElement)
			{
				SetElementText(xnElement, values);
			}
			else
			{
				if ((values is Array) && (((Array)values).Length > 0))
				{
					Array array = (Array)values;
					// The first element alone picks the type: byte gives Binary, uint gives DWord
					// (only that first value is kept), a single other value gives String, and
					// several give a MultiString list of Value items.
					if (array.GetValue(array.GetLowerBound(0)) is byte)
					{
						SetSubArray(xnElement, "Binary", array);
					}
					else if (array.GetValue(array.GetLowerBound(0)) is uint)
					{
						SetSubElement(xnElement, "DWord", array.GetValue(array.GetLowerBound(0)));
					}
					else if (array.GetLength(0) == 1)
					{
						SetSubElement(xnElement, "String", array.GetValue(array.GetLowerBound(0)));
					}
					else
					{
						SetSubArray(xnElement, "MultiString", array);
					}
				}
				else if (values is string)
				{
					SetSubElement(xnElement, "String", values);
				}
				else if (values is uint)
				{
					SetSubElement(xnElement, "DWord", values);
				}
			}


			// A typed element with an empty array, or a value that is neither a string nor a uint,
			// still gets appended here, but with no content.
			if (false == existingElement)
			{
				xnCommandXml.AppendChild(xnElement);
			}
		}

		/// <summary>
		/// Includes a new document in this enumeration
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public bool Include(string name)
		{
			// Uses the same schema and resets ValidationErrors, so errors from the main file are
			// replaced by this file's errors.
			XmlDocument tempDocument = InternalLoad(name);

			if (null != tempDocument)
			{
			    try
			        {
    					XmlNode tempTSetupNode = tempDocument.GetElementsByTagName("TSetup").Item(0);
    
    					if (tempTSetupNode.HasChildNodes)
    					{
    						foreach (XmlNode node in tempTSetupNode.ChildNodes)
    						{
    							if (node.Name == "CommandList")
    							{
    								if (node.HasChildNodes)
    								{
    									// The imported commands go directly after the current
    									// command, each one after the previous, so they keep their
    									// order. Requires the enumerator to be positioned on a
    									// command.
    									XmlNode previousNode = GetCurrentCommandNode();
    
    									foreach (XmlNode cmdNode in node.ChildNodes)
    									{
    										// The nodes are imported with deep copy, so they
    										// belong to m_Document and can be inserted into it.
    										XmlNode importedNode = m_Document.ImportNode(cmdNode, true);
    										previousNode.ParentNode.InsertAfter(importedNode, previousNode);
    										previousNode = importedNode;
    									}

    									// Only the first CommandList that has children is merged.
    									break;
    								}
    							}
    						}
    					}
			        }
			    catch (Exception e)
			        {
					DocumentLoadException = e;
					tempDocument = null;
			        }
			}

			return (null != tempDocument) ;
		}
	}
}
