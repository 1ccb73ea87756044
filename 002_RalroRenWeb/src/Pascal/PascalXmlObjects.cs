/*
 * Exposes a read-only XML tree to Pascal scripts as host objects: a buffer that parses text,
 * documents, element nodes, child lists and attribute maps. Functions and Contracts declare the
 * constructors and members, and TryCreate builds the objects. Setting a document's Active to true
 * parses its text with XmlReader into Nodes that keep raw character offsets, so text and attribute
 * values are sliced from the source. A Generation counter copied into every node makes nodes from
 * a freed document or an earlier parse throw. A per-context Budget caps the total parsing work.
 */
using System.Globalization;
using System.Xml;
using System.Runtime.CompilerServices;

namespace RalroRen.Web.Pascal;

public static class PascalXmlObjects
{
    /// <summary>
    /// This is the largest text a document accepts, and it is also the reader's
    /// MaxCharactersInDocument.
    /// </summary>
    public const int MaximumCharacters = 2000000;
    private static PascalHostMemberSignature Method(string result, int min = 0, int max = 0) => new(result, min, max, false, false, true);
    private static PascalHostObjectSignature Contract(Dictionary<string,PascalHostMemberSignature> members,string? index=null) => new(new Dictionary<string,PascalHostMemberSignature>(members,StringComparer.OrdinalIgnoreCase),index,false);
    /// <summary>
    /// The table is keyed weakly by execution context, so each run gets its own budget, and that
    /// budget is dropped with the context.
    /// </summary>
    private static readonly ConditionalWeakTable<PascalExecutionContext,Budget> Budgets=new();
    public static IReadOnlyDictionary<string,PascalHostFunctionSignature> Functions{get;}=new Dictionary<string,PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase){["TXMLBuffers.Create"]=new("TXMLBuffers",1,1,true),["TXMLDocument.Create"]=new("TXMLDocument",1,1,true)};
    public static IReadOnlyDictionary<string,PascalHostObjectSignature> Contracts{get;}=new Dictionary<string,PascalHostObjectSignature>(StringComparer.OrdinalIgnoreCase){["TXMLBuffers"]=Contract(new(){["ParseXMLCode"]=Method("TXMLDocument",1,1),["GetAttr"]=Method("string",3,3),["GetAttrI"]=Method("integer",3,3),["Free"]=Method("void")}),["TXMLDocument"]=Contract(new(){["DocumentElement"]=new("IXMLNode",0,0,true,false,false),["XML"]=new("string",0,0,true,true,false),["Active"]=new("boolean",0,0,true,true,false),["Free"]=Method("void")}),["IXMLNode"]=Contract(new(){["Text"]=new("string",0,0,true,false,false),["NodeValue"]=new("string",0,0,true,false,false),["NodeName"]=new("string",0,0,true,false,false),["LocalName"]=new("string",0,0,true,false,false),["ParentNode"]=new("IXMLNode",0,0,true,false,false),["NextSibling"]=new("IXMLNode",0,0,true,false,true),["ChildNodes"]=new("IXMLNodeList",0,0,true,false,false),["Attributes"]=new("XMLAttributes",0,0,true,false,false),["GetAttributes"]=Method("string",1,1),["GetAttributesDef"]=Method("string",2,2)}),["IXMLNodeList"]=Contract(new(){["Count"]=new("integer",0,0,true,false,false),["Nodes"]=new("IXMLNodeList",0,0,true,false,false),["FindNode"]=Method("IXMLNode",1,1)},"IXMLNode"),["XMLAttributes"]=Contract(new(),"string")};
    /// <summary>
    /// The method returns false for unknown names so that other factories can be tried. Both
    /// constructors need exactly one nil owner.
    /// </summary>
    public static bool TryCreate(PascalExecutionContext context,string name,IReadOnlyList<object> arguments,out object value){value=PascalNil.Instance;if(!Functions.ContainsKey(name))return false;if(arguments.Count!=1||arguments[0] is not PascalNil)throw Failure("xml_owner","Konstruktor XML wymaga nil jako właściciela.");value=name.Equals("TXMLBuffers.Create",StringComparison.OrdinalIgnoreCase)?new Buffers(context):new Document(context);return true;}
    private static PascalRuntimeException Failure(string code,string message)=>new(new[]{new PascalDiagnostic(code,message)});
    /// <summary>
    /// These totals are shared by all documents in one execution context: at most 32 parses and
    /// 8,000,000 characters.
    /// </summary>
    private sealed class Budget{internal long Characters;internal int Parses;}
    /// <summary>
    /// Every default handler throws, so subclasses override only what their contract exposes.
    /// SetIndex is not virtual, so no XML index can be written.
    /// </summary>
    private abstract class XmlObject:IPascalHostObject{public abstract string PascalType{get;}public virtual object GetMember(string name)=>throw Failure("xml_member","Nieobsługiwana właściwość obiektu XML: "+name);public virtual void SetMember(string name,object value)=>throw Failure("xml_readonly","Właściwość XML nie jest zapisywalna: "+name);public virtual object InvokeMember(string name,IReadOnlyList<object> arguments)=>throw Failure("xml_member","Nieobsługiwana metoda obiektu XML: "+name);public virtual object GetIndex(IReadOnlyList<object> indexes)=>throw Failure("xml_index","Obiekt XML nie ma takiego indeksu.");public void SetIndex(IReadOnlyList<object> indexes,object value)=>throw Failure("xml_readonly","Indeks XML nie jest zapisywalny.");protected static string S(object value)=>PascalEvaluator.Text(value);}
    /// <summary>
    /// Free releases every document this buffer parsed and may be repeated, but any other call
    /// afterwards throws. ParseXMLCode turns only an XmlException into an error message and a nil
    /// result, while limit failures propagate. GetAttr decodes &amp;amp; last, so &amp;amp;lt;
    /// becomes &amp;lt; rather than &lt;. GetAttrI returns a decimal when the text parses as an
    /// int, and otherwise the untouched third argument. For example, a missing attribute with
    /// fallback "5" gives 5.
    /// </summary>
    private sealed class Buffers(PascalExecutionContext context):XmlObject{private readonly PascalExecutionContext _context=context;private bool _freed;private readonly List<Document> _documents=[];public override string PascalType=>"TXMLBuffers";public override object InvokeMember(string name,IReadOnlyList<object> arguments){if(name.Equals("Free",StringComparison.OrdinalIgnoreCase)){foreach(var document in _documents)document.Free();_documents.Clear();_freed=true;return "";}if(_freed)throw Failure("xml_freed","Bufor XML został zwolniony.");if(name.Equals("ParseXMLCode",StringComparison.OrdinalIgnoreCase)&&arguments.Count==1){var document=new Document(_context);document.SetMember("XML",arguments[0]);try{document.SetMember("Active",true);_documents.Add(document);return document;}catch(XmlException failure){document.Free();_context.Messages.Add(new PascalMessage("error",$"Nieprawidłowy format XML (linia {failure.LineNumber}, kolumna {failure.LinePosition}).",null,null,null));return PascalNil.Instance;}}if((name.Equals("GetAttr",StringComparison.OrdinalIgnoreCase)||name.Equals("GetAttrI",StringComparison.OrdinalIgnoreCase))&&arguments.Count==3&&arguments[0] is Node node){var text=node.Attribute(S(arguments[1]),S(arguments[2])).Replace("&lt;","<",StringComparison.OrdinalIgnoreCase).Replace("&gt;",">",StringComparison.OrdinalIgnoreCase).Replace("&amp;","&",StringComparison.OrdinalIgnoreCase);return name.Equals("GetAttrI",StringComparison.OrdinalIgnoreCase)?(int.TryParse(text,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var whole)?(decimal)whole:arguments[2]):text;}return base.InvokeMember(name,arguments);}}
    private sealed class Document:XmlObject{
        /// <summary>
        /// Free and every Active assignment increment Generation.
        /// </summary>
        private readonly PascalExecutionContext _context;private string _xml;private bool _active;private bool _freed;private Node? _root;internal int Generation;internal Document(PascalExecutionContext context){_context=context;_xml="";}
        internal string Raw=>_xml;
        public override string PascalType=>"TXMLDocument";
        /// <summary>
        /// Passing a node's captured generation also rejects nodes from an earlier parse. With no
        /// argument, only freeing is checked.
        /// </summary>
        internal void Live(int? generation=null){if(_freed||(generation is {} value&&value!=Generation))throw Failure("xml_freed","Dokument lub węzeł XML został zwolniony albo zastąpiony.");}
        internal void Free(){_freed=true;_root=null;_xml="";_active=false;Generation++;}
        public override object GetMember(string name){Live();switch(name.ToLowerInvariant()){case "xml":return _xml;case "active":return _active;case "documentelement":return _root as object??PascalNil.Instance;default:return base.GetMember(name);}}
        /// <summary>
        /// XML can change only while the document is inactive. Any Active assignment first discards
        /// the tree, so assigning false, or true with empty text, leaves no DocumentElement. The
        /// budget is charged before parsing, so failed parses count too, and the 33rd parse throws.
        /// If parsing throws, Generation is bumped again so that nodes already built go stale.
        /// </summary>
        public override void SetMember(string name,object value){Live();if(name.Equals("XML",StringComparison.OrdinalIgnoreCase)){if(_active)throw Failure("xml_active_write","Przed zmianą tekstu XML wyłącz Active.");var text=S(value);if(text.Length>MaximumCharacters)throw Failure("xml_limit","Przekroczono limit 2 mln znaków XML.");_xml=text;return;}if(!name.Equals("Active",StringComparison.OrdinalIgnoreCase)){base.SetMember(name,value);return;}if(value is not bool requested)throw Failure("xml_active","Active wymaga wartości boolean.");Generation++;_root=null;_active=false;if(!requested||_xml.Length==0)return;var budget=Budgets.GetOrCreateValue(_context);if(Interlocked.Increment(ref budget.Parses)>32||Interlocked.Add(ref budget.Characters,_xml.Length)>8000000)throw Failure("xml_limit","Przekroczono budżet parsowania XML tej operacji.");
            // starts holds each line's first offset, counting \r\n, lone \r and \n as breaks, so
            // "a\r\nb" gives [0,3]. &nbsp; and &#160; have equal length, so the reader's offsets
            // still index _xml. A tag's reported position lies past its '<', and LastIndexOf steps
            // back to it, so a closing tag's '<' becomes End. The opening tag is scanned to '>'
            // while skipping quoted text, and Start follows it. Attribute values are taken raw
            // between their quotes, and TryAdd keeps the first of names that differ only in case.
            // The sentinel gives top-level elements a parent. Self-closing elements have End equal
            // to Start.
            try{List<int>starts=[0];for(int offset=0;offset<_xml.Length;offset++){if(_xml[offset]=='\r'){if(offset+1<_xml.Length&&_xml[offset+1]=='\n')offset++;starts.Add(offset+1);}else if(_xml[offset]=='\n')starts.Add(offset+1);}using var reader=new StringReader(_xml.Replace("&nbsp;","&#160;",StringComparison.Ordinal));using var xml=XmlReader.Create(reader,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=2000000});var stack=new Stack<Node>();int nodes=0;Node sentinel=new(this,"",null,0);while(xml.Read()){if(xml.Depth>128||++nodes>100000)throw Failure("xml_limit","Przekroczono limit głębokości lub węzłów XML.");if(xml.NodeType is XmlNodeType.Element or XmlNodeType.EndElement){var line=(IXmlLineInfo)xml;int absolute=starts[line.LineNumber-1]+line.LinePosition-1;int start=_xml.LastIndexOf('<',Math.Min(absolute,_xml.Length-1));if(xml.NodeType==XmlNodeType.EndElement){var node=stack.Pop();node.End=start;continue;}int close=start;char? quote=null;for(;close<_xml.Length;close++){char ch=_xml[close];if(quote!=null){if(ch==quote)quote=null;continue;}if(ch is '"'or '\'')quote=ch;else if(ch=='>')break;}Node parent=stack.TryPeek(out var top)?top:sentinel;Node node2=new(this,xml.Name.ToLowerInvariant(),parent,close+1);if(xml.MoveToFirstAttribute()){do{int at=starts[((IXmlLineInfo)xml).LineNumber-1]+((IXmlLineInfo)xml).LinePosition-1;int equals=_xml.IndexOf('=',at);int cursor=equals+1;while(char.IsWhiteSpace(_xml[cursor]))cursor++;int end=_xml.IndexOf(_xml[cursor],cursor+1);node2.Attributes.TryAdd(xml.Name.ToLowerInvariant(),_xml[(cursor+1)..end]);}while(xml.MoveToNextAttribute());xml.MoveToElement();}parent.Children.Add(node2);if(stack.Count==0)_root=node2;if(xml.IsEmptyElement)node2.End=node2.Start;else stack.Push(node2);}
                }_active=true;}catch{Generation++;_root=null;throw;}
        }public override object InvokeMember(string name,IReadOnlyList<object> arguments){if(name.Equals("Free",StringComparison.OrdinalIgnoreCase)&&arguments.Count==0){Free();return"";}return base.InvokeMember(name,arguments);}}
    /// <summary>
    /// Start and End bound the element's inner content in the document's raw text.
    /// </summary>
    private sealed class Node:XmlObject{private readonly Document _document;private readonly string _name;private readonly Node? _parent;internal readonly List<Node>Children=[];internal readonly Dictionary<string,string>Attributes=new(StringComparer.OrdinalIgnoreCase);internal int Start,End;private readonly int _generation;
        /// <summary>
        /// Copying Generation here ties the node to the parse that created it.
        /// </summary>
        public Node(Document document,string name,Node? parent,int start){_document=document;_name=name;_parent=parent;_generation=document.Generation;Start=start;End=start;}
        public override string PascalType=>"IXMLNode";
        internal void Live()=>_document.Live(_generation);
        internal string Attribute(string key,string fallback){Live();return Attributes.GetValueOrDefault(key,fallback);}
        /// <summary>
        /// Finds itself in the parent's child list and returns the next child. It returns nil at
        /// the end of the list or when the node has no parent.
        /// </summary>
        private object Next(){Live();if(_parent==null)return PascalNil.Instance;int index=_parent.Children.IndexOf(this)+1;return index<_parent.Children.Count?_parent.Children[index]:PascalNil.Instance;}
        /// <summary>
        /// The raw inner slice keeps child markup, so "&lt;a&gt;x&lt;b/&gt;y&lt;/a&gt;" yields
        /// "x&lt;b/&gt;y". CDATA markers are stripped only when the content starts with one. Only
        /// &amp;gt;, &amp;lt; and &amp;nbsp; are decoded, the last one to a plain space.
        /// </summary>
        private string Text(){string raw=_document.Raw[Start..End];if(raw.TrimStart().StartsWith("<![CDATA[",StringComparison.OrdinalIgnoreCase))raw=raw.Replace("<![CDATA[","",StringComparison.OrdinalIgnoreCase).Replace("]]>","",StringComparison.OrdinalIgnoreCase);return raw.Replace("&gt;",">",StringComparison.OrdinalIgnoreCase).Replace("&lt;","<",StringComparison.OrdinalIgnoreCase).Replace("&nbsp;"," ",StringComparison.OrdinalIgnoreCase);}
        /// <summary>
        /// LocalName and NodeName both return the lowercased name as read. ChildNodes and
        /// Attributes return a new view each time.
        /// </summary>
        public override object GetMember(string member){Live();switch(member.ToLowerInvariant()){case "localname":case "nodename":return _name;case "nodevalue":case "text":return Text();case "parentnode":return _parent as object??PascalNil.Instance;case "nextsibling":return Next();case "childnodes":return new Nodes(this);case "attributes":return new AttributesView(this);default:return base.GetMember(member);}}
        public override object InvokeMember(string member,IReadOnlyList<object> arguments){Live();return (member.ToLowerInvariant(),arguments.Count) switch{("nextsibling",0)=>Next(),("getattributes",1)=>Attribute(S(arguments[0]),""),("getattributesdef",2)=>Attribute(S(arguments[0]),S(arguments[1])),_=>base.InvokeMember(member,arguments)};}}
    /// <summary>
    /// Nodes returns the list itself, so ChildNodes.Nodes[i] equals ChildNodes[i]. An out-of-range
    /// index yields nil rather than an error. FindNode returns the first child whose name matches
    /// ignoring case, or nil.
    /// </summary>
    private sealed class Nodes(Node node):XmlObject{private readonly Node _node=node;public override string PascalType=>"IXMLNodeList";public override object GetMember(string name){_node.Live();return name.ToLowerInvariant()switch{"count"=>(decimal)_node.Children.Count,"nodes"=>this,_=>base.GetMember(name)};}public override object GetIndex(IReadOnlyList<object> indexes){_node.Live();if(indexes.Count!=1)throw Failure("xml_index","Lista XML wymaga jednego indeksu.");if(!decimal.TryParse(S(indexes[0]),NumberStyles.Integer,CultureInfo.InvariantCulture,out var requested))throw Failure("xml_index","Indeks XML musi być całkowity.");return requested is<0||requested>=_node.Children.Count?PascalNil.Instance:_node.Children[(int)requested];}public override object InvokeMember(string name,IReadOnlyList<object> arguments){_node.Live();return name.Equals("FindNode",StringComparison.OrdinalIgnoreCase)&&arguments.Count==1?(object?)_node.Children.FirstOrDefault(child=>S(child.GetMember("NodeName")).Equals(S(arguments[0]),StringComparison.OrdinalIgnoreCase))??PascalNil.Instance:base.InvokeMember(name,arguments);}}
    /// <summary>
    /// Indexing by name gives the raw attribute value, or an empty string when the attribute is
    /// absent.
    /// </summary>
    private sealed class AttributesView(Node node):XmlObject{private readonly Node _node=node;public override string PascalType=>"XMLAttributes";public override object GetIndex(IReadOnlyList<object> indexes)=>indexes.Count==1?_node.Attribute(S(indexes[0]),""):base.GetIndex(indexes);}
}
