/*
 * Hooks into the WCF dispatcher on both sides of each operation and also acts as its error
 * handler. On receipt it answers CORS preflight requests early. Otherwise it initializes the
 * current GWcfServiceUserProcess, hands over temp files, buffers the request, parses headers and
 * data, checks the connection and validates, then rebuilds the request from the buffer. Before the
 * reply it validates SOAP responses, then either archives the reply or attaches a raw archive
 * path, and it releases an initialized user process in a finally block. Exceptions from any stage
 * become a GFaultException and then either a REST fault or a SOAP fault whose code follows the
 * envelope version.
 */
using Telvovio.General.WcfInterface;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Xml.XPath;

namespace Telvovio.General.WcfService
{
  public class GMessageInspector : IGObject, IDispatchMessageInspector, IErrorHandler
  {
    #region Private read-only properties

    /// <summary>
    /// Read anew on each access. One instance of this class serves every endpoint of a channel
    /// dispatcher (see GWcfServiceBehavior), so request state is kept in the user process and never
    /// in fields here.
    /// </summary>
    private GWcfServiceUserProcess UserProcess => GWcfServiceUserProcess.Current;

    /// <summary>
    /// Passed to the GException and GFaultException constructors together with their numeric codes.
    /// </summary>
    private static Assembly ThisAssembly => typeof(GMessageInspector).Assembly;

    #endregion

    #region IDispatchMessageInspector implementation

    /// <summary>
    /// Returns null as correlation state on every path, so BeforeSendReply receives nothing from
    /// here and reads UserProcess again.
    /// </summary>
    public object AfterReceiveRequest(ref Message message, IClientChannel channel, InstanceContext instanceContext)
    {
      bool isCors;
      // A preflight OPTIONS request stops here, before the user process is initialized.
      // BeforeSendReply then finds the GCorsPreflight extension and builds the empty 200 reply.
      if (CheckCorsPreflight(message, out isCors))
      {
        return null;
      }

      // Declared outside the try so the Mono catch can still rebuild the message from whatever was
      // buffered before the failure.
      MessageBuffer requestBuffer = null;
      // Outside Mono the catch filter is false, so any exception leaves this method and WCF hands
      // it to the IErrorHandler members of this class.
      try
      {
      // Mono selects a web operation only after the inspectors: its name is asked for here (GMonoWeb).
      if (GMonoDeferredFault.IsMono) GMonoWeb.NameOperation(message);
      GWcfServiceUserProcess userProcess = UserProcess;
      // Set before Initialize runs, from the Origin header check done by CheckCorsPreflight.
      userProcess.IsCors = isCors;
      userProcess.Initialize();
      CopyTempFiles(message, userProcess);
      // A WCF message can be read or copied only once. Parsing therefore works on requestBuffer,
      // and the message passed onward is a fresh copy made from it at the end.
      requestBuffer = userProcess.PrepareRequestBuffer(message);
      userProcess.ParseSoapHeaders(requestBuffer, message.Version.Envelope);
      XPathNavigator navRequest = userProcess.ParseRequestData(requestBuffer, message.Version.Envelope);
      userProcess.CheckSecureConnection();
      userProcess.ValidateRequestData(navRequest);
      message = requestBuffer.CreateMessage();
      }
      catch (Exception exc) when (GMonoDeferredFault.IsMono)
      {
        // Mono sends no reply for an exception thrown here: the operation's invoker throws it instead.
        GMonoDeferredFault.Defer(exc);
        // If buffering had already succeeded, the operation still gets a readable request.
        // Otherwise the original message is left in place.
        if (requestBuffer != null) message = requestBuffer.CreateMessage();
      }
      return null;
    }

    /// <summary>
    /// The reply must be read by validation and archiving and still be sent, so each consumer takes
    /// its own CreateMessage copy from responseBuffer.
    /// </summary>
    public void BeforeSendReply(ref Message message, object correlationState)
    {
      GWcfServiceUserProcess userProcess = null;

      try
      {
        if (!ProcessCorsPreflight(ref message))
        {
          userProcess = UserProcess;
          // The user process is uninitialized when AfterReceiveRequest failed before Initialize.
          // In that case the reply passes through untouched.
          if (userProcess.IsInitialized)
          {
            if (GMonoDeferredFault.IsMono) GMonoWeb.SetDefaultStatus(message);
            // int.MaxValue places no size limit on the buffered copy.
            MessageBuffer responseBuffer = message.CreateBufferedCopy(int.MaxValue);

            // validate smart
            if (!userProcess.IsFaultMessage(message) && !userProcess.RestMode)
            {
              userProcess.ValidateSoapResponseData(responseBuffer.CreateMessage());
            }

            // write before encoded content to archive
            bool setRawResponseFile = !message.IsFault && !userProcess.RestMode && userProcess.UseMtom && userProcess.ArchivePath != string.Empty && userProcess.ArchiveRawData;
            // Only a non-fault SOAP reply sent with MTOM, with an archive path set and raw
            // archiving on, skips this step. Every other reply is archived here from its unencoded
            // form.
            if (!setRawResponseFile)
            {
              userProcess.WriteResponseToArchive(responseBuffer.CreateMessage());
            }

            // send encoded content
            message = responseBuffer.CreateMessage();

            // send raw content as file
            if (setRawResponseFile)
            {
              // The archive path travels as a message property under the
              // GMessageEncoder.RawResponseFile key, in place of archiving the message here.
              message.Properties.Add(GMessageEncoder.RawResponseFile, userProcess.GetResponseArchivePath(false));
            }
          }
        }
      }
      catch (Exception exc)
      {
        // userProcess is still null only when ProcessCorsPreflight or the UserProcess getter
        // threw. A fixed fault is then built without the user process.
        if (userProcess == null)
        {
          ProvideFault(new GFaultException(23200063, 23200007, ThisAssembly, false, exc), message.Version, ref message);
        }
        else
        {
          // ProcessException receives false here, while the IErrorHandler path passes true. The
          // resulting fault replaces message.
          ProvideFault(userProcess.ProcessException(exc, false), message.Version, ref message);

          // write before encoded content to archive
          if (userProcess.IsInitialized)
          {
            // The fault is buffered so that one copy can be archived and another sent.
            MessageBuffer responseBuffer = message.CreateBufferedCopy(int.MaxValue);
            try
            {
              userProcess.WriteResponseToArchive(responseBuffer.CreateMessage());
            }
            catch (GException)
            {
              // The archive that failed above fails again for this fault: the fault is sent unarchived, not lost.
            }

            // send encoded content
            message = responseBuffer.CreateMessage();
          }
        }
      }
      finally
      {
        // Runs even when validation or archiving failed. Preflight replies never get here with a
        // value, because userProcess stays null on that path.
        if (userProcess != null && userProcess.IsInitialized)
        {
          userProcess.Release();
        }
      }
    }

    #endregion

    #region IErrorHandler implementation

    /// <summary>
    /// Turns any exception into a GFaultException through the user process, then delegates to the
    /// private overload that builds the reply.
    /// </summary>
    public void ProvideFault(Exception exception, MessageVersion messageVersion, ref Message faultMessage)
    {
      ProvideFault(UserProcess.ProcessException(exception, true), messageVersion, ref faultMessage);
    }

    /// <summary>
    /// Returning true tells WCF the error is handled, so the session and instance context are not
    /// aborted.
    /// </summary>
    public bool HandleError(Exception exception)
    {
      return true;
    }

    #endregion

    /// <summary>
    /// REST requests get a fault message built by the user process. All other requests get a SOAP
    /// fault wrapped in GMessageFault. Any exception while building is swallowed, which leaves
    /// faultMessage as it was on entry.
    /// </summary>
    private void ProvideFault(GFaultException exception, MessageVersion messageVersion, ref Message faultMessage)
    {
      try
      {
        GWcfServiceUserProcess userProcess = UserProcess;
        if (userProcess != null && userProcess.IsInitialized && userProcess.RestMode)
        {
          faultMessage = userProcess.CreateRestFaultMessage(exception, exception.ClientFault);
        }
        else
        {
          FaultException soapFaultException = null;
          // Client faults keep the FaultException default code. Server faults get Server or
          // Receiver, or null for other versions such as MessageVersion.None, which also falls
          // back to the default code.
          FaultCode faultCode = exception.ClientFault ? null : GetServerFaultCode(messageVersion);
          // The detailed text is used only when ExceptionStackTrace is on. Otherwise LongMessage
          // is used.
          string exceptionText = (userProcess != null && userProcess.ExceptionStackTrace) ? userProcess.GetExceptionDetailedText(exception) : exception.LongMessage;

          // Four constructors cover the cases of detail present or absent and fault code present
          // or absent. A typed GFaultDetail reaches clients as FaultException<GFaultDetail>.
          if (exception.FaultDetail == null)
          {
            if (faultCode == null)
            {
              soapFaultException = new FaultException(exceptionText);
            }
            else
            {
              soapFaultException = new FaultException(exceptionText, faultCode);
            }
          }
          else
          {
            if (faultCode == null)
            {
              soapFaultException = new FaultException<GFaultDetail>(exception.FaultDetail, exceptionText);
            }
            else
            {
              soapFaultException = new FaultException<GFaultDetail>(exception.FaultDetail, exceptionText, faultCode);
            }
          }

          faultMessage = Message.CreateMessage(messageVersion, new GMessageFault(soapFaultException.CreateMessageFault()), soapFaultException.Action);
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Maps the three SOAP 1.1 and three SOAP 1.2 versions to the server code of their envelope
    /// namespace. Any other version yields null.
    /// </summary>
    private FaultCode GetServerFaultCode(MessageVersion messageVersion)
    {
      if (messageVersion == MessageVersion.Soap11 || messageVersion == MessageVersion.Soap11WSAddressing10 || messageVersion == MessageVersion.Soap11WSAddressingAugust2004)
      {
        return new FaultCode("Server", "http://schemas.xmlsoap.org/soap/envelope/");
      }
      else if (messageVersion == MessageVersion.Soap12 || messageVersion == MessageVersion.Soap12WSAddressing10 || messageVersion == MessageVersion.Soap12WSAddressingAugust2004)
      {
        return new FaultCode("Receiver", "http://www.w3.org/2003/05/soap-envelope");
      }

      return null;
    }

    #region CORS

    /// <summary>
    /// Sets isCors whenever an HTTP request carries an Origin header. Returns true only for OPTIONS
    /// requests when an operation context exists to hold the GCorsPreflight marker. Non-HTTP
    /// messages get isCors false, and an OPTIONS request without a context is processed like any
    /// other request.
    /// </summary>
    private bool CheckCorsPreflight(Message message, out bool isCors)
    {
      HttpRequestMessageProperty httpRequest = null;
      if (message.Properties.ContainsKey(HttpRequestMessageProperty.Name))
      {
        httpRequest = message.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
      }

      if (httpRequest != null)
      {
        isCors = httpRequest.Headers.Get("Origin") != null;
        if (httpRequest.Method == "OPTIONS")
        {
          OperationContext operationContext = OperationContext.Current;
          if (operationContext != null && operationContext.Extensions != null)
          {
            // The requested headers are stored so the reply can echo them back in
            // Access-Control-Allow-Headers.
            operationContext.Extensions.Add(new GCorsPreflight(httpRequest.Headers["Access-Control-Request-Headers"]));
            return true;
          }
        }
      }
      else
      {
        isCors = false;
      }

      return false;
    }

    /// <summary>
    /// Returns false when no GCorsPreflight marker was stored, so normal reply processing runs.
    /// Otherwise the reply becomes an empty 200 response allowing any origin and the listed
    /// methods.
    /// </summary>
    private bool ProcessCorsPreflight(ref Message message)
    {
      OperationContext operationContext = OperationContext.Current;
      if (operationContext != null && operationContext.Extensions != null)
      {
        GCorsPreflight corsPreflight = OperationContext.Current.Extensions.Find<GCorsPreflight>();
        if (corsPreflight != null)
        {
          HttpResponseMessageProperty httpResponse = new HttpResponseMessageProperty();
          // MessageVersion.None yields a message without a SOAP envelope, and SuppressEntityBody
          // keeps the HTTP body empty.
          message = Message.CreateMessage(MessageVersion.None, string.Empty);
          message.Properties.Add(HttpResponseMessageProperty.Name, httpResponse);
          httpResponse.SuppressEntityBody = true;
          httpResponse.StatusCode = HttpStatusCode.OK;
          httpResponse.Headers.Add("Access-Control-Allow-Headers", corsPreflight.RequestHeaders);
          httpResponse.Headers.Add("Access-Control-Allow-Methods", "POST,GET,PUT,DELETE,OPTIONS");
          httpResponse.Headers.Add("Access-Control-Allow-Origin", "*");
          return true;
        }
      }

      return false;
    }

    #endregion

    #region Temp files

    /// <summary>
    /// A missing TempFiles property, or a value of another type, adds nothing. Any failure is
    /// rethrown as a GException carrying the inner exception.
    /// </summary>
    private void CopyTempFiles(Message message, GWcfServiceUserProcess userProcess)
    {
      try
      {
        if (message != null && message.Properties != null && message.Properties.ContainsKey("TempFiles"))
        {
          List<GTempFile> tempFiles = message.Properties["TempFiles"] as List<GTempFile>;
          if (tempFiles != null)
          {
            userProcess.TempFiles.AddRange(tempFiles);
          }
        }
      }
      catch (Exception exc)
      {
        throw new GException(23200152, ThisAssembly, exc);
      }
    }

    #endregion
  }
}
