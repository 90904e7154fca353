/*
 * Builds a WSDL document for a service contract from an embedded XML template and serves it over
 * HTTP, keeping one cached text for HTTP and one for HTTPS. CreateWsdl fills the cache: it sets
 * shared per-build state, then GetWsdl loads the template, finds its sample nodes, clones and
 * fills them once per visible operation, removes the samples and serializes the result. When
 * schema import is enabled and the schema folder and URL check out, request and response elements
 * refer to external XSD files through xsd:import. All state is static and guarded by one lock, and
 * Release clears the per-build state after each build.
 */
using Telvovio.General.ApplicationInterface;
using Telvovio.General.WcfInterface;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Web;
using System.Xml;

namespace Telvovio.General.WcfService
{
  /// <summary>
  /// Serves the cached WSDL text for the scheme of the incoming request. When that text is missing,
  /// it first calls the service's own .svc address so that the text can be produced.
  /// </summary>
  public class GXrgWsdl : IHttpHandler, IGObject
  {
    #region properties

    private static readonly IGLogger NLog = GLogManager.CurrentClassLogger();

    /// <summary>
    /// Guards every static member below. GetWsdl locks it again while CreateWsdl already holds it,
    /// which works because C# locks are re-entrant on the same thread.
    /// </summary>
    private static readonly object m_coStaticLock = new object();

    private static Assembly ThisAssembly => typeof(GXrgWsdl).Assembly;

    /// <summary>
    /// Cached output, one per scheme. Each is set at most once per process and is never cleared by
    /// Release.
    /// </summary>
    private static string HttpWsdl { get; set; } = null;
    private static string HttpsWsdl { get; set; } = null;

    /// <summary>
    /// Starts as the caller's request and is narrowed by SetCommonProperties, then by
    /// ValidateSchemasUrl if the schema URL does not answer with OK.
    /// </summary>
    private static bool ImportSchemas { get; set; } = false;
    private static string SchemasPath { get; set; } = null;

    /// <summary>
    /// Valid only during one GetWsdl call. Release sets it to null afterwards.
    /// </summary>
    private static XmlDocument Document { get; set; } = null;
    private static XmlNamespaceManager NamespaceManager { get; set; } = null;

    private static string ServiceShortcut { get; set; } = null;

    /// <summary>
    /// Running number appended to prefixes of non-common imported schemas, so that each gets a
    /// distinct xmlns prefix within one document.
    /// </summary>
    private static int SchemaCounter { get; set; } = 0;
    private static string SchemasUrl { get; set; } = null;
    /// <summary>
    /// Makes sure the HEAD check in ValidateSchemasUrl runs once per build, on the first schema
    /// file imported.
    /// </summary>
    private static bool SchemasUrlValidated { get; set; } = false;

    /// <summary>
    /// Template nodes found by FindSampleElements. They are cloned for each operation and removed
    /// before the document is serialized.
    /// </summary>
    private static XmlElement Schema { get; set; } = null;
    private static XmlElement SampleSchemaImport { get; set; } = null;
    private static XmlElement SampleSchemaElement { get; set; } = null;
    private static XmlElement SampleAnyElement { get; set; } = null;
    private static XmlElement SampleEmptyElement { get; set; } = null;
    private static XmlElement SampleMessage { get; set; } = null;
    private static XmlElement SamplePortTypeOperation { get; set; } = null;
    private static XmlElement SampleBindingOperation { get; set; } = null;

    /// <summary>
    /// Filled from the first contract seen and kept for the process lifetime, so later contracts
    /// reuse this list.
    /// </summary>
    private static List<string> InvisibleOperations { get; set; } = null;

    #endregion

    #region IHttpHandler

    /// <summary>
    /// Returning false gives each request a new handler instance. Shared data lives only in the
    /// static members.
    /// </summary>
    bool IHttpHandler.IsReusable => false;
    void IHttpHandler.ProcessRequest(HttpContext context)
    {
      try
      {
        GXrgWsdl.NLog.Trace($"Wsdl.ashx - start  {context.Request.Url}");
        // This unlocked check only decides whether to trigger initialization. The check inside the
        // lock decides whether anything can be served.
        if (context.Request.IsSecureConnection && GXrgWsdl.HttpsWsdl == null ||
          !context.Request.IsSecureConnection && GXrgWsdl.HttpWsdl == null)
          this.InitializeWsdl(context);
        // Initialization errors are only logged, so an unset text for the scheme is reported here
        // as an exception instead of writing an empty response.
        lock (GXrgWsdl.m_coStaticLock)
        {
          if (context.Request.IsSecureConnection)
          {
            if (GXrgWsdl.HttpsWsdl == null)
              throw new GException(23200132, GXrgWsdl.ThisAssembly);
          }
          else if (GXrgWsdl.HttpWsdl == null)
            throw new GException(23200133, GXrgWsdl.ThisAssembly);

          context.Response.ContentType = "text/xml";
          context.Response.Write(context.Request.IsSecureConnection ? GXrgWsdl.HttpsWsdl : GXrgWsdl.HttpWsdl);
        }
        GXrgWsdl.NLog.Trace($"Wsdl.ashx - end");
      }
      catch (Exception e)
      {
        // Every failure reaches the caller as a GException, so LongMessage is always available for
        // the log line.
        if (!(e is GException)) e = new GException(23200131, GXrgWsdl.ThisAssembly, e);
        GXrgWsdl.NLog.Error($"Wsdl.ashx - {((GException)e).LongMessage}");
        throw e;
      }
    }

    #endregion

    #region WSDL

    /// <summary>
    /// Validates the inputs, then builds and caches the WSDL for the address's scheme, but only if
    /// that scheme has no cached text yet. A contract without operations is rejected. Any failure
    /// is wrapped in a GException.
    /// </summary>
    internal static void CreateWsdl(Uri address, ContractDescription contract, bool importSchemas, string schemasPath, string schemasUrl)
    {
      try
      {
        if (address == null) throw new GArgumentNullException(23200134, nameof(address));
        if (contract == null) throw new GArgumentNullException(23200135, nameof(contract));
        if (contract.Operations == null || contract.Operations.Count < 1) throw new GArgumentException(23200139, nameof(contract));

        GXrgWsdl.NLog.Trace($"Wsdl.ashx - create  url:{address}  xsdImport:{importSchemas}  xsdPath:{schemasPath}  xsdUrl:{schemasUrl}");

        lock (GXrgWsdl.m_coStaticLock)
        {
          // Must run before GetWsdl, which reads ImportSchemas, SchemasPath and SchemasUrl. Its
          // Release clears them again afterwards.
          SetCommonProperties(address, importSchemas, schemasPath, schemasUrl);
          SetInvisibleOperations(contract);

          // The scheme comparison ignores case, so "HTTPS" also fills the HTTPS cache.
          if (string.Compare(address.Scheme, "https", true) == 0)
          {
            if (GXrgWsdl.HttpsWsdl == null)
              GXrgWsdl.HttpsWsdl = GetWsdl(address, contract);
          }
          else
          {
            if (GXrgWsdl.HttpWsdl == null)
              GXrgWsdl.HttpWsdl = GetWsdl(address, contract);
          }
        }
      }
      catch (Exception e)
      {
        throw new GException(23200136, GXrgWsdl.ThisAssembly, e);
      }
    }

    /// <summary>
    /// Loads the embedded template and sets the service name, the tns namespace and targetNamespace
    /// on the root. The root must already carry those attributes, or this fails.
    /// </summary>
    private static void CreateDocument(Uri address, string name, string serviceNamespace)
    {
      GXrgWsdl.Document = new XmlDocument();
      GXrgWsdl.Document.Load(GResources.GetResourceStream("Xrg.Wsdl.xml"));
      GXrgWsdl.Document.DocumentElement.Attributes["name"].Value = name;
      GXrgWsdl.Document.DocumentElement.Attributes["xmlns:tns"].Value = serviceNamespace;
      GXrgWsdl.Document.DocumentElement.Attributes["targetNamespace"].Value = serviceNamespace;
      // The comment is inserted as the root's first child, recording the build time and the
      // address the build came from.
      GXrgWsdl.Document.DocumentElement.InsertBefore(GXrgWsdl.Document.CreateComment($" created {DateTime.Now.ToString(GDateTime.FormatWithoutFraction)} from {address} "), GXrgWsdl.Document.DocumentElement.FirstChild);
    }

    /// <summary>
    /// Takes the prefix URIs from the template root's own declarations, so the prefixes used in
    /// every XPath here match the template. It must run after CreateDocument.
    /// </summary>
    private static void CreateNamespaceManager()
    {
      GXrgWsdl.NamespaceManager = new XmlNamespaceManager(GXrgWsdl.Document.NameTable);
      GXrgWsdl.NamespaceManager.AddNamespace("tns", GXrgWsdl.Document.DocumentElement.Attributes["xmlns:tns"].Value);
      GXrgWsdl.NamespaceManager.AddNamespace("wsdl", GXrgWsdl.Document.DocumentElement.Attributes["xmlns:wsdl"].Value);
      GXrgWsdl.NamespaceManager.AddNamespace("xsd", GXrgWsdl.Document.DocumentElement.Attributes["xmlns:xsd"].Value);
      GXrgWsdl.NamespaceManager.AddNamespace("soap", GXrgWsdl.Document.DocumentElement.Attributes["xmlns:soap"].Value);
      GXrgWsdl.NamespaceManager.AddNamespace("wsaw", GXrgWsdl.Document.DocumentElement.Attributes["xmlns:wsaw"].Value);
    }

    #region Xml

    private static XmlElement GetElement(string xpath) { return GetElement(GXrgWsdl.Document.DocumentElement, xpath); }
    /// <summary>
    /// Throws a GException naming the XPath when nothing matches or the match is not an element, so
    /// a broken template fails at once.
    /// </summary>
    private static XmlElement GetElement(XmlElement parent, string xpath) { return parent.SelectSingleNode(xpath, GXrgWsdl.NamespaceManager) as XmlElement ?? throw new GException(23200137, GXrgWsdl.ThisAssembly, xpath); }

    /// <summary>
    /// Appends the deep copy as the last child of the original's parent. Port type and binding
    /// operations use this.
    /// </summary>
    private static XmlElement CloneElement(XmlElement element) { return element.ParentNode.AppendChild(element.CloneNode(true)) as XmlElement; }
    /// <summary>
    /// Inserts the copy before the given node. Placing clones before a sample keeps them in
    /// creation order and ahead of the samples that are removed later.
    /// </summary>
    private static XmlElement CloneElement(XmlElement element, XmlNode before) { return element.ParentNode.InsertBefore(element.CloneNode(true), before) as XmlElement; }

    private static void SetAttribute(string xpath, string value) { SetAttribute(GXrgWsdl.Document.DocumentElement, xpath, value); }
    private static void SetAttribute(XmlElement parent, string xpath, string value)
    {
      // The XPath must select an existing attribute. Attributes are never created here, so the
      // template must already contain each one that is set.
      if (parent.SelectSingleNode(xpath, GXrgWsdl.NamespaceManager) is XmlAttribute attribute)
        attribute.Value = value;
      else
        throw new GException(23200138, GXrgWsdl.ThisAssembly, xpath);
    }
    #endregion

    /// <summary>
    /// Each sample must occur in the template. Any missing one stops the build through GetElement.
    /// </summary>
    private static void FindSampleElements()
    {
      GXrgWsdl.Schema = GetElement("/wsdl:definitions/wsdl:types/xsd:schema");
      GXrgWsdl.SampleSchemaImport = GetElement(GXrgWsdl.Schema, "./xsd:import");
      GXrgWsdl.SampleSchemaElement = GetElement(GXrgWsdl.Schema, "./xsd:element[@name='schema']");
      GXrgWsdl.SampleAnyElement = GetElement(GXrgWsdl.Schema, "./xsd:element[@name='any']");
      GXrgWsdl.SampleEmptyElement = GetElement(GXrgWsdl.Schema, "./xsd:element[@name='empty']");

      GXrgWsdl.SampleMessage = GetElement("/wsdl:definitions/wsdl:message");
      GXrgWsdl.SamplePortTypeOperation = GetElement("/wsdl:definitions/wsdl:portType/wsdl:operation");
      GXrgWsdl.SampleBindingOperation = GetElement("/wsdl:definitions/wsdl:binding/wsdl:operation");
    }

    /// <summary>
    /// Runs after all clones are made, so the output holds only filled copies and no template
    /// placeholders.
    /// </summary>
    private static void RemoveSampleElements()
    {
      GXrgWsdl.SampleSchemaImport.ParentNode.RemoveChild(GXrgWsdl.SampleSchemaImport);
      GXrgWsdl.SampleSchemaElement.ParentNode.RemoveChild(GXrgWsdl.SampleSchemaElement);
      GXrgWsdl.SampleAnyElement.ParentNode.RemoveChild(GXrgWsdl.SampleAnyElement);
      GXrgWsdl.SampleEmptyElement.ParentNode.RemoveChild(GXrgWsdl.SampleEmptyElement);

      GXrgWsdl.SampleMessage.ParentNode.RemoveChild(GXrgWsdl.SampleMessage);
      GXrgWsdl.SamplePortTypeOperation.ParentNode.RemoveChild(GXrgWsdl.SamplePortTypeOperation);
      GXrgWsdl.SampleBindingOperation.ParentNode.RemoveChild(GXrgWsdl.SampleBindingOperation);
    }

    /// <summary>
    /// Clears all per-build state in reverse order of setup, including the values set by
    /// SetCommonProperties. It leaves the cached texts and InvisibleOperations untouched.
    /// </summary>
    private static void Release()
    {
      GXrgWsdl.SampleBindingOperation = null;
      GXrgWsdl.SamplePortTypeOperation = null;
      GXrgWsdl.SampleMessage = null;
      GXrgWsdl.SampleEmptyElement = null;
      GXrgWsdl.SampleAnyElement = null;
      GXrgWsdl.SampleSchemaElement = null;
      GXrgWsdl.SampleSchemaImport = null;
      GXrgWsdl.Schema = null;
      GXrgWsdl.SchemasUrlValidated = false;
      GXrgWsdl.SchemasUrl = null;
      GXrgWsdl.SchemaCounter = 0;
      GXrgWsdl.ServiceShortcut = null;
      GXrgWsdl.NamespaceManager = null;
      GXrgWsdl.Document = null;
      GXrgWsdl.SchemasPath = null;
      GXrgWsdl.ImportSchemas = false;
    }

    /// <summary>
    /// Resolves the schema folder and schema URL and decides whether schema import can be used. It
    /// also derives ServiceShortcut from the service address.
    /// </summary>
    private static void SetCommonProperties(Uri address, bool importSchemas, string schemasPath, string schemasUrl)
    {
      string xsdPath = string.Empty;
      if (importSchemas && !string.IsNullOrWhiteSpace(schemasPath))
      {
        // A relative path is resolved against the application base directory. SchemasPath stays
        // null when the folder does not exist, which turns import off below.
        xsdPath = Path.GetFullPath(Path.IsPathRooted(schemasPath) ? schemasPath : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, schemasPath));
        GXrgWsdl.SchemasPath = Directory.Exists(xsdPath) ? xsdPath : null;
      }

      int i1, i2;

      if (importSchemas && GXrgWsdl.SchemasPath != null)
      {
        if (string.IsNullOrWhiteSpace(schemasUrl))
          schemasUrl = Path.GetFileName(GXrgWsdl.SchemasPath);

        // TryCreate resolves schemasUrl relative to the service address. If it fails, SchemasUrl
        // stays null and import is disabled.
        if (Uri.TryCreate(address, schemasUrl, out Uri normalizedUri)) // Uri type handles escapting URL chars (&, %, $, #, =, @)
        {
          GXrgWsdl.SchemasUrl = normalizedUri.ToString();
          if (!GXrgWsdl.SchemasUrl.EndsWith("/")) GXrgWsdl.SchemasUrl += "/";
        }
      }

      // Import needs all three: the caller's flag, an existing folder and a resolved URL.
      GXrgWsdl.ImportSchemas = importSchemas && GXrgWsdl.SchemasPath != null && GXrgWsdl.SchemasUrl != null;

      // The shortcut is the last path segment without its extension, in lower case. For
      // ".../app/Abc.svc", i1 points at 'A' and i2 just past '.', giving "abc". If there is no dot
      // after the last slash, the shortcut is not set.
      i1 = address.ToString().LastIndexOf('/') + 1;
      i2 = address.ToString().LastIndexOf('.') + 1;
      if (i2 > i1) GXrgWsdl.ServiceShortcut = address.ToString().Substring(i1, i2 - i1 - 1).ToLower();
      if (GXrgWsdl.ServiceShortcut == "xrgexample") GXrgWsdl.ServiceShortcut = "example";

      GXrgWsdl.NLog.Trace($"Wsdl.ashx - set properties  xsdPath:{xsdPath}  xsdPathExiats:{GXrgWsdl.SchemasPath != null}  xsdImport:{GXrgWsdl.ImportSchemas}  xsdUrl:{GXrgWsdl.SchemasUrl ?? string.Empty}  svcShortcut:{GXrgWsdl.ServiceShortcut ?? string.Empty}");
    }

    /// <summary>
    /// Operations are hidden when their method has Category "WsdlInvisible". The list is built only
    /// when it is still null.
    /// </summary>
    private static void SetInvisibleOperations(ContractDescription contract)
    {
      if (GXrgWsdl.InvisibleOperations == null)
      {
        GXrgWsdl.InvisibleOperations = new List<string>();
        foreach (MethodInfo method in contract.ContractType.GetMethods())
          if (Attribute.GetCustomAttribute(method, typeof(CategoryAttribute)) is CategoryAttribute attribute && attribute.Category == "WsdlInvisible")
          {
            // Only an explicit, non-blank OperationContract Name is recorded. Hidden methods
            // without one are not added, so they still appear in the WSDL.
            string name = (Attribute.GetCustomAttribute(method, typeof(OperationContractAttribute)) as OperationContractAttribute)?.Name;
            if (name != null && (name = name.Trim()) != string.Empty)
              GXrgWsdl.InvisibleOperations.Add(name);
          }
      }
    }

    /// <summary>
    /// Builds one WSDL text. The steps must run in this order, because each relies on the document,
    /// namespace manager and samples set up by the earlier ones.
    /// </summary>
    private static string GetWsdl(Uri address, ContractDescription contract)
    {
      lock (GXrgWsdl.m_coStaticLock)
      {
        try
        {
          CreateDocument(address, contract.Name, contract.Namespace);
          CreateNamespaceManager();
          FindSampleElements();

          SetWsdlProperties(contract.Name, contract.Namespace, address.ToString());

          ImportCommonSchemas();

          // Operations named in InvisibleOperations, and those without exactly one input and one
          // output message, produce no WSDL entries.
          foreach (OperationDescription operation in contract.Operations)
            if (!InvisibleOperations.Contains(operation.Name))
              if (GetOperationMessages(operation, out MessageDescription inputMessage, out MessageDescription outputMessage))
              {
                CreateSchemaElement(operation.Name, inputMessage);
                CreateMessage(operation.Name, inputMessage);

                CreateSchemaElement(operation.Name, outputMessage);
                CreateMessage(operation.Name, outputMessage);

                CreatePortTypeOperation(operation.Name, contract.Namespace);
                CreateBindingOperation(operation.Name, contract.Namespace);
              }

          // Samples are removed only after every operation has been cloned from them.
          RemoveSampleElements();
          return GXrgWsdl.Document.OuterXml;
        }
        finally
        {
          // Runs even when the build throws, so the next build starts from clean state.
          Release();
        }
      }
    }

    /// <summary>
    /// Recomputes ServiceShortcut from the URL string the same way SetCommonProperties does. It
    /// then names the port type, binding, service and port after the contract, for example
    /// "OrdersPortType" and "tns:OrdersBinding", and sets the SOAP address to the URL.
    /// </summary>
    private static void SetWsdlProperties(string serviceName, string serviceNamespace, string url)
    {
      int i1, i2;
      i1 = url.LastIndexOf('/') + 1;
      i2 = url.LastIndexOf('.') + 1;
      if (i2 > i1) GXrgWsdl.ServiceShortcut = url.Substring(i1, i2 - i1 - 1).ToLower();
      if (GXrgWsdl.ServiceShortcut == "xrgexample") GXrgWsdl.ServiceShortcut = "example";

      // The inline schema's targetNamespace must match the contract namespace, because the parts
      // refer to its elements through the tns prefix.
      GXrgWsdl.Schema.Attributes["targetNamespace"].Value = serviceNamespace;

      GXrgWsdl.SetAttribute("/wsdl:definitions/wsdl:portType/@name", serviceName + "PortType");
      GXrgWsdl.SetAttribute("/wsdl:definitions/wsdl:binding/@name", serviceName + "Binding");
      GXrgWsdl.SetAttribute("/wsdl:definitions/wsdl:binding/@type", "tns:" + serviceName + "PortType");
      GXrgWsdl.SetAttribute("/wsdl:definitions/wsdl:service/@name", serviceName + "Service");
      GXrgWsdl.SetAttribute("/wsdl:definitions/wsdl:service/wsdl:port/@name", serviceName + "Port");
      GXrgWsdl.SetAttribute("/wsdl:definitions/wsdl:service/wsdl:port/@binding", "tns:" + serviceName + "Binding");
      GXrgWsdl.SetAttribute("/wsdl:definitions/wsdl:service/wsdl:port/soap:address/@location", url);
    }

    /// <summary>
    /// Returns true only when the operation has exactly two messages, both with a body and part
    /// list. The Input one becomes inputMessage and the other becomes outputMessage. One-way
    /// operations therefore return false.
    /// </summary>
    private static bool GetOperationMessages(OperationDescription operation, out MessageDescription inputMessage, out MessageDescription outputMessage)
    {
      inputMessage = null;
      outputMessage = null;

      // If both messages are Input, outputMessage stays null and the result is false.
      if (operation.Messages != null && operation.Messages.Count == 2)
        for (int i = 0; i < operation.Messages.Count; i++)
          if (operation.Messages[i].Body != null && operation.Messages[i].Body.Parts != null)
            if (operation.Messages[i].Direction == MessageDirection.Input)
              inputMessage = operation.Messages[i];
            else
              outputMessage = operation.Messages[i];

      return inputMessage != null && outputMessage != null;
    }

    /// <summary>
    /// Adds the wrapper element for one message to the inline schema. It is an empty element, an
    /// element referring to an imported schema, or an element accepting any content.
    /// </summary>
    private static void CreateSchemaElement(string name, MessageDescription message)
    {
      bool empty = false;
      string file = null;
      XmlElement element = null;

      // Input is empty when it has no parts. Output is empty when there is no return value or it
      // is void. Only a single XmlElement part or an XmlElement return value, with import enabled,
      // is matched to an XSD file such as "abc.getdata.request.xsd".
      if (message.Direction == MessageDirection.Input)
        if (message.Body.Parts.Count == 0)
          empty = true;
        else if (GXrgWsdl.ImportSchemas && message.Body.Parts.Count == 1 && message.Body.Parts[0].Type == typeof(XmlElement))
          file = FindSchemaFile(name.ToLower(), "request");
        else
          ;
      else
        if (message.Body.ReturnValue == null || message.Body.ReturnValue.Type == typeof(void))
        empty = true;
      else if (GXrgWsdl.ImportSchemas && message.Body.ReturnValue.Type == typeof(XmlElement))
        file = FindSchemaFile(name.ToLower(), "response");

      // Cloning the empty sample before itself puts the copy in the sample's position, ahead of
      // the later-removed original.
      if (empty)
      {
        element = CloneElement(GXrgWsdl.SampleEmptyElement, GXrgWsdl.SampleEmptyElement);
      }
      else
      {
        // Falls back to the any-content sample when no file was found, or when the file could not
        // be imported.
        if (file != null && ImportSchema(file, out string schemaNamespace, out string namespacePrefix))
        {
          element = CloneElement(GXrgWsdl.SampleSchemaElement, GXrgWsdl.SampleEmptyElement);
          SetAttribute(element, "./xsd:complexType/xsd:sequence/xsd:element/xsd:complexType/xsd:sequence/xsd:element/@ref", namespacePrefix + ":Xrg");
        }
        else
          element = CloneElement(GXrgWsdl.SampleAnyElement, GXrgWsdl.SampleEmptyElement);

        // Only the first input part's name is used, even when an input has several parts.
        SetAttribute(element, "./xsd:complexType/xsd:sequence/xsd:element/@name", message.Direction == MessageDirection.Input ? message.Body.Parts[0].Name : message.Body.ReturnValue.Name);
      }

      // The wrapper name is what CreateMessage refers to as "tns:" plus that name.
      SetAttribute(element, "./@name", message.Body.WrapperName);
    }

    /// <summary>
    /// Names the message from operation and direction. For "GetData" and Input this gives
    /// "GetDataInputMessage", the name CreatePortTypeOperation expects.
    /// </summary>
    private static void CreateMessage(string name, MessageDescription message)
    {
      // Inserted before the portType element, so every message precedes the port type in the
      // definitions.
      XmlElement element = CloneElement(GXrgWsdl.SampleMessage, GXrgWsdl.SamplePortTypeOperation.ParentNode);
      SetAttribute(element, "./@name", name + message.Direction.ToString() + "Message");
      SetAttribute(element, "./wsdl:part/@element", "tns:" + message.Body.WrapperName);
    }

    /// <summary>
    /// Adds a port type operation whose input and output both refer to the messages made by
    /// CreateMessage. Both use the action namespace "/" name, for example "urn:svc/GetData".
    /// </summary>
    private static void CreatePortTypeOperation(string name, string serviceNamespace)
    {
      XmlElement element = CloneElement(GXrgWsdl.SamplePortTypeOperation);
      SetAttribute(element, "./@name", name);
      SetAttribute(element, "./wsdl:input/@message", "tns:" + name + "InputMessage");
      SetAttribute(element, "./wsdl:input/@wsaw:Action", serviceNamespace + "/" + name);
      SetAttribute(element, "./wsdl:output/@message", "tns:" + name + "OutputMessage");
      SetAttribute(element, "./wsdl:output/@wsaw:Action", serviceNamespace + "/" + name);
    }

    /// <summary>
    /// The soapAction uses the same value as the wsaw:Action in the port type.
    /// </summary>
    private static void CreateBindingOperation(string name, string serviceNamespace)
    {
      XmlElement element = CloneElement(GXrgWsdl.SampleBindingOperation);
      SetAttribute(element, "./@name", name);
      SetAttribute(element, "./soap:operation/@soapAction", serviceNamespace + "/" + name);
    }

    #endregion

    #region initialization

    /// <summary>
    /// Finds the service's .svc file in the application directory and requests it on localhost, so
    /// that the WSDL can be built for the scheme of this request.
    /// </summary>
    private void InitializeWsdl(HttpContext context)
    {
      try
      {
        GXrgWsdl.NLog.Trace($"Wsdl.ashx - pre initialize path:{AppDomain.CurrentDomain.BaseDirectory.NotNullTrimmed()}");
        // The narrower "???.svc" pattern is tried first. Any .svc file is used only when it finds
        // nothing, and only the first file found is used.
        string[] svcFiles = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "???.svc");
        if (svcFiles != null && svcFiles.Length < 1)
          svcFiles = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.svc");

        if (svcFiles != null && svcFiles.Length > 0)
        {
          // The host of the request's Url is the client's Host header: the service is asked for on this machine.
          string requestUrl = new UriBuilder(context.Request.Url) { Host = "localhost" }.Uri.ToString();
          Uri serviceUrl = new Uri(requestUrl.Substring(0, requestUrl.LastIndexOf('/') + 1) + Path.GetFileName(svcFiles[0]), UriKind.Absolute);
          this.InitializeWsdl(serviceUrl.ToString());
        }
      }
      catch (Exception e)
      {
        throw new GException(23200148, GXrgWsdl.ThisAssembly, e);
      }
    }

    /// <summary>
    /// Sends a GET to the given URL and discards the response. Failures are only logged, so the
    /// caller goes on and reports the missing text itself.
    /// </summary>
    private void InitializeWsdl(string url)
    {
      try
      {
        GXrgWsdl.NLog.Trace($"Wsdl.ashx - initialize url:{url.NotNullTrimmed()}");

        // Registers a whitelist provider that allows every URL, together with a proxy factory,
        // before the shared client factory creates the request.
        GComponentCatalog.Register<IGWhitelistProvider>(new GWhiteListProvider());
        GComponentCatalog.Register<IGHttpProxyFactory>(new GHttpProxyFactory());
        HttpWebRequest request = (HttpWebRequest)GHttpClientFactory.Current.CreateWebRequest(url, null);
        request.Method = "GET";

        // Only the side effect of the call is needed. The response body is never read.
        request.GetResponse().Close();
      }
      catch (Exception e)
      {
        GXrgWsdl.NLog.Error($"Wsdl.ashx - initialize error {(e as GException)?.LongMessage ?? e.Message}");
      }
    }

    /// <summary>
    /// Allows every URL it is asked about and logs each one at Info level.
    /// </summary>
    private class GWhiteListProvider : IGWhitelistProvider
    {
      bool IGWhitelistProvider.IsAllowed(string url)
      {
        GXrgWsdl.NLog.Info("Accessing url[{url}] : ALLOWED", url);
        return true;
      }
    }

    #endregion

    #region schemas

    /// <summary>
    /// Imports the fixed set of common type schemas first, so their prefixes are the bare
    /// three-letter names. The first one imported also triggers the one-time URL check.
    /// </summary>
    private static void ImportCommonSchemas()
    {
      if (GXrgWsdl.ImportSchemas)
      {
        ImportSchema("gin.datove-typy.xsd", out _, out _);
        ImportSchema("ddp.datove-typy.xsd", out _, out _);
        ImportSchema("per.datove-typy.xsd", out _, out _);
        ImportSchema("prr.datove-typy.xsd", out _, out _);
        ImportSchema("ssl.datove-typy.xsd", out _, out _);
        ImportSchema("szr.datove-typy.xsd", out _, out _);
      }
    }

    /// <summary>
    /// Looks first for "{shortcut}.{name}.{suffix}.xsd", except for "ws-info", and then for
    /// "{name}.{suffix}.xsd". It returns the file name, or null when import is off, no file exists
    /// or a lookup throws.
    /// </summary>
    private static string FindSchemaFile(string name, string suffix) // xxx.request.xsd
    {
      try
      {
        if (GXrgWsdl.ImportSchemas)
        {
          string file = null;

          if (!string.IsNullOrEmpty(GXrgWsdl.SchemasPath) && name != "ws-info")
          {
            file = GXrgWsdl.ServiceShortcut + "." + name + "." + suffix + ".xsd";
            if (File.Exists(Path.Combine(GXrgWsdl.SchemasPath, file)))
              return file;
          }

          file = name + "." + suffix + ".xsd";
          if (File.Exists(Path.Combine(GXrgWsdl.SchemasPath, file)))
            return file;
        }
      }
      catch { }

      return null;
    }

    /// <summary>
    /// Declares a namespace prefix for the file's targetNamespace on the inline schema and adds an
    /// xsd:import pointing to SchemasUrl plus the file. It returns true only when a namespace was
    /// found.
    /// </summary>
    private static bool ImportSchema(string file, out string schemaNamespace, out string namespacePrefix)
    {
      schemaNamespace = null;
      namespacePrefix = null;

      if (GXrgWsdl.ImportSchemas && ValidateSchemasUrl(file))
      {
        schemaNamespace = GetSchemaNamespace(file);
        if (!string.IsNullOrEmpty(schemaNamespace))
        {
          // A file name with a dot at index 3 gets its first three letters as prefix, for example
          // "abc.getdata.request.xsd" gives "abc". Any other name gets "xrg".
          namespacePrefix = file[3] == '.' ? file.Substring(0, 3) : "xrg";
          // The common files named in ImportCommonSchemas are exactly 19 characters long and end
          // with this suffix, so they keep the bare prefix. All others get a counter, for example
          // "abc1" or "xrg2".
          if (file.Length != 19 || !file.EndsWith(".datove-typy.xsd"))
            namespacePrefix += ++GXrgWsdl.SchemaCounter;

          XmlAttribute attribute = GXrgWsdl.Document.CreateAttribute("xmlns", namespacePrefix, "http://www.w3.org/2000/xmlns/");
          attribute.Value = schemaNamespace;
          GXrgWsdl.Schema.Attributes.Append(attribute);

          // Imports are inserted before the schema sample element, which keeps them ahead of all
          // element declarations, as XSD requires.
          XmlElement element = CloneElement(GXrgWsdl.SampleSchemaImport, GXrgWsdl.SampleSchemaElement);
          SetAttribute(element, "./@schemaLocation", GXrgWsdl.SchemasUrl + file);
          SetAttribute(element, "./@namespace", schemaNamespace);
        }
      }

      return !string.IsNullOrEmpty(schemaNamespace);
    }

    /// <summary>
    /// Returns the targetNamespace of the file's root element. It returns null when the file is
    /// missing, unreadable or has no such attribute. The resolver is null, so no external resources
    /// are fetched while reading.
    /// </summary>
    private static string GetSchemaNamespace(string file)
    {
      try
      {
        string path = Path.Combine(GXrgWsdl.SchemasPath, file);
        if (File.Exists(path))
          using (XmlTextReader reader = new XmlTextReader(path) { XmlResolver = null })
            while (reader.Read())
              if (reader.NodeType == XmlNodeType.Element && reader.Depth == 0)
                return reader.GetAttribute("targetNamespace");
      }
      catch { }

      return null;
    }

    /// <summary>
    /// Decides once per build whether the schema URL answers. The outcome is stored in
    /// ImportSchemas, and all later calls just return that value.
    /// </summary>
    private static bool ValidateSchemasUrl(string file)
    {
      try
      {
        // The flag is set before the request, so a failing check is not repeated for later files.
        if (!GXrgWsdl.SchemasUrlValidated)
        {
          GXrgWsdl.SchemasUrlValidated = true;

          HttpWebRequest request = WebRequest.Create(GXrgWsdl.SchemasUrl + file) as HttpWebRequest;
          request.Method = "HEAD";
          request.Timeout = 5000;

          HttpWebResponse response = request.GetResponse() as HttpWebResponse;

          // Any status other than OK turns import off for the rest of this build.
          GXrgWsdl.ImportSchemas = response.StatusCode == HttpStatusCode.OK;
          if (!GXrgWsdl.ImportSchemas) GXrgWsdl.NLog.Error($"Wsdl.ashx - xsd accessing error  url:{GXrgWsdl.SchemasUrl + file}  code:{response.StatusCode}");
          response.Close();
        }
      }
      catch (Exception e)
      {
        // A timeout after 5000 ms, a status the response call reports as an error, or a failed
        // request also disables import. It is logged rather than thrown.
        GXrgWsdl.ImportSchemas = false;
        GXrgWsdl.NLog.Error($"Wsdl.ashx - xsd accessing error  url:{GXrgWsdl.SchemasUrl + file}  message:{e.Message}");
      }

      return GXrgWsdl.ImportSchemas;
    }

    #endregion
  }
}
