namespace Telvovio.General.WcfService
{
  using Telvovio.General;
  using Telvovio.General.WcfInterface;
  using Telvovio.General.ApplicationInterface;
  using System;
  using System.Data;
  using System.Xml;
  using System.Reflection;

  /// <summary>
  /// Base class for WCF web services from XRG technology.
  /// </summary>
  /// <typeparam name = "T">Generic specification of service logic.</typeparam>
  public abstract class GXrgService<T> : GWcfService, IGObject
      where T : IGXrgServiceLogic
  {
    #region Private Class Members

    /// <summary>
    /// Retains the instance of service logic.
    /// </summary>
    private IGXrgServiceLogic m_oServiceLogic;
    /// <summary>
    /// Dump null elements to response data.
    /// </summary>
    private Boolean? m_bDumpNullElements;
    /// <summary>
    /// Skip empty tables from response data.
    /// </summary>
    private Boolean? m_bSkipEmptyTables;

    #endregion

    #region Properties

    /// <summary>
    /// Returns the name of executed message.
    /// </summary>
    protected String MessageName => UserProcess.MethodName;

    /// <summary>
    /// Returns the name of namespace of executed message.
    /// </summary>
    protected String RequestNamespace => UserProcess.RequestNamespace;

    /// <summary>
    /// Returns the instance of service logic.
    /// </summary>
    protected IGXrgServiceLogic ServiceLogic
    {
      get
      {
        // The logic is created lazily on first use. If CreateObject returns an object that does
        // not implement IGXrgServiceLogic, the cast gives null, and creation is attempted again on
        // every access.
        if(m_oServiceLogic == null)
          ObtainServiceLogic();
        return m_oServiceLogic;
      }
    }

    /// <summary>
    /// Returns the flag indicating, whether null elements should be dumped to response data.
    /// </summary>
    protected Boolean DumpNullElements
    {
      get
      {
        // The configuration is read once per instance and cached. Later configuration changes are
        // not seen by this instance.
        if(m_bDumpNullElements == null)
          m_bDumpNullElements = UserProcess.Configuration.GetParameter<Boolean>(GApplicationCommon.DumpNullElements, false);
        return m_bDumpNullElements.Value;
      }
    }

    /// <summary>
    /// Returns the flag indicating, whether empty tables should be skipped from response data.
    /// </summary>
    protected Boolean SkipEmptyTables
    {
      get
      {
        // An assigned value takes precedence over configuration. A value stored in
        // m_bSkipEmptyTables is never reloaded from configuration.
        if(m_bSkipEmptyTables == null)
          m_bSkipEmptyTables = UserProcess.Configuration.GetParameter<Boolean>(GApplicationCommon.SkipEmptyTables, false);
        return m_bSkipEmptyTables.Value;
      }
      set
      {
        m_bSkipEmptyTables = value;
      }
    }

    private Type ServiceLogicType => typeof(T);

    private static Assembly ThisAssembly => typeof(GXrgService<T>).Assembly;

    #endregion

    #region Methods

    /// <summary>
    /// Processes request data from XRG technology system and initialize new session.
    /// </summary>
    /// <param name = "requestXml">XML object containing request data for this method.</param>
    /// <returns>XML object containing response data.</returns>
    protected XmlElement ProcessRequest(XmlElement requestXml)
    {
      // This overload always opens a new session.
      return ProcessRequest(requestXml, true);
    }

    /// <summary>
    /// Processes request data from XRG technology system.
    /// </summary>
    /// <param name = "requestXml">XML object containing request data for this method.</param>
    /// <param name = "openSession">New session is to be opened / initialized.</param>
    /// <returns>XML object containing response data.</returns>
    protected XmlElement ProcessRequest(XmlElement requestXml, bool openSession)
    {
      try
      {
        // The request element is passed by ref, so any processing below sees the element
        // ReloadBigData leaves in requestXml, not the one the caller passed in.
        UserProcess.ReloadBigData(ref requestXml);
        Initialize(openSession);
        return OnProcessRequestData(requestXml);
      }
      catch(Exception exception)
      {
        // Every failure leaves as a GException built by ProcessException, so callers never see a
        // raw framework exception. The original exception is wrapped as the inner exception or
        // written to the log, depending on the branch.
        throw ProcessException(exception);
      }
      finally
      {
        // Release runs on success and on failure alike, including when ReloadBigData or Initialize
        // throws before any processing starts.
        Release();
      }
    }

    #region Request Processing

    /// <summary>
    /// Method called by ProcessRequest method, when service initialization is processed.
    /// </summary>
    /// <param name = "requestXml">XML object containing request data for this method.</param>
    /// <returns>XML object containing response data.</returns>
    protected virtual XmlElement OnProcessRequestData(XmlElement requestXml)
    {
      // Begin is logged only after the request was parsed, and end only after the response XML was
      // built. A failure in either transform therefore skips the matching log call.
      GDataSet requestDataset = OnGetRequestDataset(requestXml);
      OnLogServiceBegin(requestDataset);
      GDataSet responseDataset = OnGetResponseDataset(requestDataset);
      XmlElement responseXml = OnGetResponseData(responseDataset);
      OnLogServiceEnd(responseDataset);
      return responseXml;
    }

    /// <summary>
    /// Method called by OnGetRequestDataset method, when request GDataSet object is queried.
    /// </summary>
    /// <returns>GDataSet object containing newly generated request data XML.</returns>
    protected virtual GDataSet OnGetEmptyRequestDataset()
    {
      return ServiceLogic.GetRequestDataset(MessageName, RequestNamespace);
    }

    /// <summary>
    /// Method called by OnProcessRequest method, when request GDataSet object is queried.
    /// </summary>
    /// <param name = "requestXml">XML object containing request data for this method.</param>
    /// <returns>GDataSet object containing newly generated request data XML.</returns>
    protected virtual GDataSet OnGetRequestDataset(XmlElement requestXml)
    {
      GDataSet requestDataset = null;
      try
      {
        requestDataset = OnGetEmptyRequestDataset();
        // A null request dataset is returned as null without reading the XML. The transform step
        // is then skipped as well.
        if(requestDataset != null)
          using(var reader = new XmlNodeReader(OnTransformRequestData(requestXml, requestDataset)))
            requestDataset.ReadXml(reader);
      }
      catch(Exception exception)
      {
        // Exceptions that are already GException pass through unchanged, so an inner error code is
        // not hidden under 23200079.
        if(!(exception is GException))
          exception = new GException(23200079, GXrgService<T>.ThisAssembly, exception);
        throw exception;
      }
      return requestDataset;
    }

    /// <summary>
    /// Method called by OnGetRequestDataset method, when request XML message is to be transformed.
    /// </summary>
    /// <param name = "requestXml">XML object containing request data for this method.</param>
    /// <param name = "requestDataset">GDataSet instance generated for this request.</param>
    /// <returns>XML object containing transformed request data.</returns>
    protected virtual XmlElement OnTransformRequestData(XmlElement requestXml, GDataSet requestDataset)
    {
      return GXrgServiceCommon.TransformRequestData(requestXml, requestDataset);
    }

    #endregion

    #region Response Processing

    /// <summary>
    /// Method called by OnProcessRequest method, when response GDataSet object is queried.
    /// </summary>
    /// <param name = "requestDataset">GDataSet object containing request data.</param>
    /// <returns>GDataSet object containing newly generated response data.</returns>
    protected virtual GDataSet OnGetResponseDataset(GDataSet requestDataset)
    {
      return ServiceLogic.ProcessRequest(MessageName, RequestNamespace, requestDataset);
    }

    /// <summary>
    /// Method called when edition / console service is processed and modified dataset is returned.
    /// </summary>
    /// <param name = "responseDataset">Dataset containing dataset with data to be returned.</param>
    /// <returns>XML object containing response data for XRG technology system.</returns>
    protected XmlElement OnGetResponseData(GDataSet responseDataset)
    {
      XmlElement responseXml = null;
      try
      {
        // A null response dataset yields a null response element rather than an exception.
        if(responseDataset != null)
          responseXml = OnTransformResponseDataset(responseDataset);
      }
      catch(Exception exception)
      {
        // Same rule as for the request: only errors that are not GException are wrapped, here as
        // 23200080.
        if(!(exception is GException))
          exception = new GException(23200080, GXrgService<T>.ThisAssembly, exception);
        throw exception;
      }
      return responseXml;
    }

    /// <summary>
    /// Method called by OnGetResponseData method, when response XML message is to be transformed.
    /// </summary>
    /// <param name = "responseDataset">GDataSet object containing response data.</param>
    /// <returns>XML object containing transformed response data.</returns>
    protected virtual XmlElement OnTransformResponseDataset(GDataSet responseDataset)
    {
      // The IxsExt suffix is passed only when UserProcess.IxsExtReturned is set. Otherwise an
      // empty string is passed.
      return GXrgServiceCommon.TransformResponseData(responseDataset, UserProcess.IxsExtReturned ? UserProcess.Configuration.IxsExt : String.Empty, DumpNullElements, UserProcess.FilterUnsupportedChars, SkipEmptyTables);
    }

    #endregion

    #region Synchronization

    /// <summary>
    /// Method called when service begins to be processed.
    /// </summary>
    /// <param name = "requestDataset">Request dataset containing request data.</param>
    protected virtual void OnLogServiceBegin(GDataSet requestDataset)
    {
      UserProcess.LogServiceBegin(GetRowsCount(requestDataset), "");
    }

    /// <summary>
    /// Method called when service processing ends.
    /// </summary>
    /// <param name = "responseDataset">Response dataset containing response data.</param>
    protected virtual void OnLogServiceEnd(GDataSet responseDataset)
    {
      UserProcess.LogServiceEnd(GetRowsCount(responseDataset), "");
    }

    #endregion

    /// <summary>
    /// Creates instance of service logic and assigns it to internal member.
    /// </summary>
    private void ObtainServiceLogic()
    {
      try
      {
        // CreateObject receives the type argument T, so each derived service chooses its logic by
        // its generic argument.
        m_oServiceLogic = UserProcess.CreateObject(GApplicationCommon.ProcessInterfaceSerializationName, ServiceLogicType) as IGXrgServiceLogic;
      }
      catch(Exception exception)
      {
        // Any creation failure is reported as 23200077, with the cause kept as the inner
        // exception.
        throw new GException(23200077, GXrgService<T>.ThisAssembly, exception);
      }
    }

    /// <summary>
    /// Makes corrections to exceptioin instance, if it is not GException object.
    /// </summary>
    /// <param name = "exception">Exception to be processed.</param>
    /// <returns>GException instance.</returns>
    private GException ProcessException(Exception exception)
    {
      GException gException = null;
      if(exception is GFaultException faultException)
      {
        // An ObjectNotFound fault is reported as Unknown unless the UseRecordNotFound parameter is
        // on. The fault detail is changed in place on the same exception instance that is
        // rethrown.
        if(faultException.FaultDetail != null && faultException.FaultDetail.Typ == GFaultDetail.FaultType.ObjectNotFound
              && !UserProcess.Configuration.GetParameter(GApplicationCommon.UseRecordNotFound, false))
          faultException.FaultDetail.Typ = GFaultDetail.FaultType.Unknown;
        gException = faultException;
      }
      else if(exception is GException gEx)
      {
        gException = gEx;
        // Code -130222 is logged only when the user process is initialized, because the failure
        // may come before Initialize ran. It is then replaced by a new fault, so the caller
        // receives fault 23200144 instead of the original exception.
        if(gException.Code == -130222)
        {
          if(UserProcess.IsInitialized)
            UserProcess.WriteToLog(gException, false, false);
          gException = new GFaultException(23200144, GXrgService<T>.ThisAssembly);
        }
      }
      else
        gException = new GFaultException(23200078, GXrgService<T>.ThisAssembly, exception);
      return gException;
    }

    /// <summary>
    /// Returns rows count from dataset.
    /// </summary>
    /// <param name = "dataset">Dataset.</param>
    /// <returns>Number of rows in dataset.</returns>
    private int GetRowsCount(GDataSet dataset)
    {
      int rowsCount = 0;
      // A null dataset counts as zero rows. Rows are summed over all tables, for example tables
      // with 3 and 5 rows give 8.
      if(dataset != null)
        foreach(DataTable table in dataset.Tables)
          rowsCount += table.Rows.Count;
      return rowsCount;
    }

    #endregion
  }
}
