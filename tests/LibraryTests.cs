/*
 * Checks the static text and schema helpers of GWcfService, and the errors that
 * GWcfServiceFactory.CreateServiceHost throws, by calling them directly with no host opened.
 */
using System;
using System.IO;
using Telvovio.General;
using Telvovio.General.WcfService;
using Xunit;

namespace Telvovio.General.WcfService.Tests {
	/// <summary>
	/// Static helpers of GWcfService and the factory's refusals, through the library's own code.
	/// </summary>
	public class LibraryTests {
		[Fact]
		public void ReplaceCzechCharsTurnsAccentedLettersIntoEntities() {
			// Each accented letter becomes a decimal character reference of its code point: č is
			// U+010D, so &#269;, á gives &#225; and Ž gives &#381;. Plain letters and the space
			// stay as they are.
			Assert.Equal("&#269;&#225;p &#381;", GWcfService.ReplaceCzechChars("čáp Ž"));
		}

		[Fact]
		public void ReplaceCharEntitiesExpandsReferencesAndKeepsTextThatDoesNotParse() {
			Assert.Equal("čáp", GWcfService.ReplaceCharEntities("&#269;&#225;p"));
			// A reference that isn't numeric and a lone < that isn't markup come back unchanged
			// instead of throwing.
			Assert.Equal("a &unknown; b", GWcfService.ReplaceCharEntities("a &unknown; b"));
			Assert.Equal("a <b", GWcfService.ReplaceCharEntities("a <b"));
		}

		[Fact]
		public void ResponseNamespaceIsTheRequestNamespaceWithResponse() {
			// The trailing :request becomes :response. A last segment of Request gives Response,
			// so the case of the replaced word follows the input.
			Assert.Equal("urn:x:ws-info:response", GWcfService.GetResponseNamespace("ws-info", "urn:x:ws-info:request"));
			Assert.Equal("urn:x:Response", GWcfService.GetResponseNamespace("ws-info", "urn:x:Request"));
		}

		[Fact]
		public void OnlyWsInfoHasBuiltInSchemas() {
			// The service name is matched without regard to case: Ws-Info and ws-info both give
			// the built-in schemas.
			using (Stream request = GWcfService.GetRequestSchemaStream("Ws-Info", "urn:x"))
			using (Stream response = GWcfService.GetResponseSchemaStream("ws-info", "urn:x")) {
				Assert.Contains("Typ-pozadavku", new StreamReader(request).ReadToEnd());
				Assert.Contains("Demo-db", new StreamReader(response).ReadToEnd());
			}
			// Any other service name gives null rather than an empty stream, so callers must check
			// before reading.
			Assert.Null(GWcfService.GetRequestSchemaStream("Cena-polozek", "urn:x"));
			Assert.Null(GWcfService.GetResponseSchemaStream("Cena-polozek", "urn:x"));
		}

		[Fact]
		public void FactoryRefusesAClassOutsideTelvovio() {
			// Record.Exception captures the throw so that its type and codes can be checked. An
			// outer GException wraps an inner GException, and both messages name the refused
			// class.
			GException exception = Assert.IsAssignableFrom<GException>(Record.Exception(() =>
				new GWcfServiceFactory().CreateServiceHost("Other.Service", new[] { new Uri("http://127.0.0.1:8181/x.svc") })));
			Assert.Equal(23200041, exception.Code);
			Assert.Contains("Other.Service", exception.Message);
			GException inner = Assert.IsAssignableFrom<GException>(exception.InnerException);
			Assert.Equal(23200036, inner.Code);
			Assert.Contains("Other.Service", inner.Message);
		}

		[Fact]
		public void FactoryRefusesAClassWhoseAssemblyCannotBeLoaded() {
			// This name is under the library's root namespace, so it passes the namespace check
			// and fails when its assembly is loaded. The FileNotFoundException is kept as the
			// inner exception, and the assembly name appears in LongMessage.
			GException exception = Assert.IsAssignableFrom<GException>(Record.Exception(() =>
				new GWcfServiceFactory().CreateServiceHost("Telvovio.Missing.Service", new[] { new Uri("http://127.0.0.1:8181/x.svc") })));
			Assert.Equal(23200041, exception.Code);
			Assert.IsType<FileNotFoundException>(exception.InnerException);
			Assert.Contains("Telvovio.Missing", exception.LongMessage);
		}
	}
}
