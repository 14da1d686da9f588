/*
 * Issues, cancels and looks up invoices and reads and records bank credits through an invoicing
 * agent endpoint, by building namespaced XML requests and posting each as a multipart file field
 * whose field name selects the agent action. Creation, cancellation and lookup go through Post,
 * which accepts either a raw PDF body or an XML reply carrying a base64 PDF. Payment reads and
 * bank credits go through PostXml, which returns the raw XML. Every request carries the key held
 * in the testKey field, and the live flag decides the external reference prefix, the create
 * builder and the expected teszt value.
 */
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;
using System.Security.Cryptography;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

/// <summary>
/// An instance is in test mode when built by the constructor and in live mode when built by
/// CreateLive; live is set only in that initializer, so the mode never changes afterwards.
/// </summary>
public sealed class SzamlaTestInvoiceProvider : ITestInvoiceProvider {
    /// <summary>
    /// Agent key sent with every request and masked in provider error text. On a CreateLive
    /// instance this holds the production key, because CreateLive passes productionKey as the
    /// constructor's first argument.
    /// </summary>
    private readonly string testKey;
    /// <summary>
    /// Static, so it is shared by all instances. Redirects are not followed, so a 3xx reply without
    /// an error-code header fails in EnsureSuccessStatusCode.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(35)};
    /// <summary>
    /// Selects JALLAVAN-LIVE- versus JALLAVAN-TEST- references, BuildLiveCreate versus BuildCreate,
    /// and the teszt value that ParsePayments must see (!live).
    /// </summary>
    private bool live;
    /// <summary>
    /// Builds the request without touching the network. A blank number, a zero or negative amount
    /// or an empty Guid throws, but the key is not checked. The amount keeps at most two decimals
    /// in invariant culture, so 1234.5 becomes "1234.5" and 1000.456 becomes "1000.46", and the
    /// Guid is written without dashes after JALLAVAN-BANK-.
    /// </summary>
    public static byte[] BuildBankCredit(string key,string number,DateOnly paidOn,decimal amount,Guid operation){if(string.IsNullOrWhiteSpace(number)||amount<=0||operation==Guid.Empty)throw new ArgumentException("INVOICE_BANK_CREDIT_INVALID");XNamespace n="http://www.szamlazz.hu/xmlszamlakifiz";return Encoding.UTF8.GetBytes(new XDocument(new XElement(n+"xmlszamlakifiz",new XElement(n+"beallitasok",new XElement(n+"szamlaagentkulcs",key),new XElement(n+"szamlaszam",number),new XElement(n+"additiv","true"),new XElement(n+"valaszVerzio","2")),new XElement(n+"kifizetes",new XElement(n+"datum",paidOn.ToString("yyyy-MM-dd")),new XElement(n+"jogcim","átutalás"),new XElement(n+"osszeg",amount.ToString("0.##",CultureInfo.InvariantCulture)),new XElement(n+"leiras","JALLAVAN-BANK-"+operation.ToString("N"))))).ToString());}
    /// <summary>
    /// Requests the invoice XML without a PDF, then checks it against the same number and the mode:
    /// a test instance accepts only teszt=true, and a live one only teszt=false.
    /// </summary>
    public async Task<ProviderInvoicePayments>ReadPaymentsAsync(string number,CancellationToken ct){if(string.IsNullOrWhiteSpace(number))throw new ArgumentException("INVOICE_NUMBER_REQUIRED");XNamespace ns="http://www.szamlazz.hu/xmlszamlaxml";var xml=Encoding.UTF8.GetBytes(new XDocument(new XElement(ns+"xmlszamlaxml",new XElement(ns+"szamlaagentkulcs",testKey),new XElement(ns+"szamlaszam",number),new XElement(ns+"pdf","false"))).ToString());return ParsePayments(await PostXml("action-szamla_agent_xml",xml,ct),number,!live);}
    /// <summary>
    /// Throws unless the root is szamla with an alap whose number equals expectedNumber, whose
    /// teszt parses as a bool equal to expectedTest and whose devizanem is HUF. The gross total is
    /// required. A missing kifizetesek gives an empty array, but each kifizetes present needs a
    /// yyyy-MM-dd datum and a parseable osszeg. Its text is megjegyzes, else leiras, else empty.
    /// </summary>
    public static ProviderInvoicePayments ParsePayments(byte[] bytes,string expectedNumber,bool expectedTest){var xml=Read(bytes);XNamespace ns="http://www.szamlazz.hu/szamla";if(xml.Root?.Name!=ns+"szamla")throw new InvalidOperationException("INVOICE_PROVIDER_XML_INVALID");var basic=xml.Root.Element(ns+"alap")??throw new InvalidOperationException("INVOICE_PROVIDER_XML_INVALID");var n=basic.Element(ns+"szamlaszam")?.Value;var t=basic.Element(ns+"teszt")?.Value;if(n!=expectedNumber||!bool.TryParse(t,out var test)||test!=expectedTest||basic.Element(ns+"devizanem")?.Value!="HUF")throw new InvalidOperationException("INVOICE_PROVIDER_ACCOUNT_OR_NUMBER_MISMATCH");var gross=ParseAmount(xml.Root.Element(ns+"osszegek")?.Element(ns+"totalossz")?.Element(ns+"brutto")?.Value);var rows=xml.Root.Element(ns+"kifizetesek")?.Elements(ns+"kifizetes").Select(x=>new ProviderBankCredit(DateOnly.ParseExact(x.Element(ns+"datum")!.Value,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None),ParseAmount(x.Element(ns+"osszeg")?.Value),x.Element(ns+"megjegyzes")?.Value??x.Element(ns+"leiras")?.Value??"")).ToArray()??[];return new ProviderInvoicePayments(n,test,gross,rows);}
    /// <summary>
    /// PostXml already throws on sikeres="false". This also demands an explicit "true", so a reply
    /// with no sikeres element counts as unconfirmed.
    /// </summary>
    public async Task RecordBankCreditAsync(string number,DateOnly paidOn,decimal amount,Guid operation,CancellationToken ct){var reply=Read(await PostXml("action-szamla_agent_kifiz",BuildBankCredit(testKey,number,paidOn,amount,operation),ct));if(reply.Descendants().FirstOrDefault(x=>x.Name.LocalName=="sikeres")?.Value!="true")throw new InvalidOperationException("INVOICE_PROVIDER_CREDIT_NOT_CONFIRMED");}
    /// <summary>
    /// Checks in this order: an error-code header throws with the parsed integer (so "007" gives
    /// _7), then a non-success status throws, then a body over 20,000,000 bytes throws. A non-XML
    /// body fails in Read, and sikeres="false" throws with hibakod copied unparsed. Unlike Post, it
    /// never calls Diagnostic.
    /// </summary>
    private async Task<byte[]>PostXml(string action,byte[] xml,CancellationToken ct){using var form=new MultipartFormDataContent();using var content=new ByteArrayContent(xml);content.Headers.ContentType=new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");form.Add(content,action,"request.xml");using var r=await Client.PostAsync(SzamlaTaxpayerClient.AgentAddress,form,ct);if(r.Headers.TryGetValues("szlahu_error_code",out var ec))throw new InvalidOperationException("INVOICE_PROVIDER_ERROR_"+(int.TryParse(ec.FirstOrDefault(),out var n)?n.ToString():"UNKNOWN"));r.EnsureSuccessStatusCode();var bytes=await r.Content.ReadAsByteArrayAsync(ct);if(bytes.Length>20_000_000)throw new InvalidOperationException("INVOICE_PROVIDER_RESPONSE_TOO_LARGE");var doc=Read(bytes);if(doc.Descendants().FirstOrDefault(x=>x.Name.LocalName=="sikeres")?.Value=="false")throw new InvalidOperationException("INVOICE_PROVIDER_ERROR_"+(doc.Descendants().FirstOrDefault(x=>x.Name.LocalName=="hibakod")?.Value??"UNKNOWN"));return bytes;}
    /// <summary>
    /// CancelAsync and FindAsync both require this prefix, so a test instance refuses live
    /// references and the reverse.
    /// </summary>
    private string ExternalPrefix=>live?"JALLAVAN-LIVE-":"JALLAVAN-TEST-";
    /// <summary>
    /// Only the test key is checked here. The constructor then rejects a blank production key or
    /// one equal to the test key.
    /// </summary>
    public static SzamlaTestInvoiceProvider CreateLive(string productionKey,string testKey)=>string.IsNullOrWhiteSpace(testKey)?throw new InvalidOperationException("INVOICE_TEST_KEY_ISOLATION_REQUIRED"):new(productionKey,testKey){live=true};
    /// <summary>
    /// Receives Post's provider error line with the key masked and the text cut to 1000 characters.
    /// When it is null, nothing is reported.
    /// </summary>
    public Action<string>? Diagnostic { get; set; }
    /// <summary>
    /// The second key is used only for this inequality check and is not stored.
    /// </summary>
    public SzamlaTestInvoiceProvider(string testKey,string liveKey){if(string.IsNullOrWhiteSpace(testKey)||testKey==liveKey)throw new InvalidOperationException("INVOICE_TEST_SEPARATE_KEY_REQUIRED");this.testKey=testKey;}
    public async Task<TestInvoiceProviderDocument>CreateAsync(InvoicePreviewSource source,PosCustomer customer,string externalId,CancellationToken ct)=>await CreateAsync(source,customer,externalId,false,ct);
    /// <summary>
    /// The check runs after the provider has accepted the request. A null GrossTotal, as from a PDF
    /// reply without a total header, never equals the sum and so also throws.
    /// </summary>
    public async Task<TestInvoiceProviderDocument>CreateAsync(InvoicePreviewSource source,PosCustomer customer,string externalId,bool sendEmail,CancellationToken ct){var result=await Post("action-xmlagentxmlfile",live?BuildLiveCreate(source,customer,testKey,externalId,sendEmail):BuildCreate(source,customer,testKey,externalId,sendEmail),ct);if(result.GrossTotal!=source.Lines.Sum(x=>x.Gross))throw new InvalidOperationException("INVOICE_TEST_PROVIDER_TOTAL_MISMATCH");return result;}
    public static byte[]BuildCreate(InvoicePreviewSource source,PosCustomer customer,string key,string externalId)=>BuildCreate(source,customer,key,externalId,false);
    /// <summary>
    /// Turns the SzamlaInvoicePreview.Build XML into a create request. The issue date is today in
    /// Budapest time, elonezetpdf becomes false, rendelesSzam is dropped and fizetendoKorrekcio is
    /// removed when Rounding is 0. The note marks a test invoice, and a Rounding of -2 with a Total
    /// of 1000 adds lines ending "-2 Ft." and "1000 Ft.". With email, the template, recipient, flag
    /// and seller wording are replaced. ValidateTestCreate then requires a JALLAVAN-TEST- reference
    /// and, without email, a preview already using Szla8cm with an empty buyer email.
    /// </summary>
    public static byte[]BuildCreate(InvoicePreviewSource source,PosCustomer customer,string key,string externalId,bool sendEmail){if(sendEmail&&!InvoiceDelivery.HasEmail(customer))throw new ArgumentException("INVOICE_EMAIL_REQUIRED");var issueDate=DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow,"Europe/Budapest").DateTime);using var ms=new MemoryStream(SzamlaInvoicePreview.Build(source,customer,key,issueDate));var xml=XDocument.Load(ms);XNamespace ns="http://www.szamlazz.hu/xmlszamla";xml.Root!.Element(ns+"fejlec")!.Element(ns+"elonezetpdf")!.Value="false";if(source.Rounding==0)xml.Root.Element(ns+"fejlec")!.Element(ns+"fizetendoKorrekcio")!.Remove();xml.Root.Element(ns+"fejlec")!.Element(ns+"megjegyzes")!.Value="JALLAVAN TESZT SZÁMLA - nem valós értékesítés."+(source.Rounding==0?"":$"\nKészpénzes kerekítés: {source.Rounding.ToString("0.##",CultureInfo.InvariantCulture)} Ft.\nFizetett összeg: {source.Total.ToString("0.##",CultureInfo.InvariantCulture)} Ft.");xml.Root.Element(ns+"fejlec")!.Element(ns+"rendelesSzam")?.Remove();xml.Root.Element(ns+"beallitasok")!.Add(new XElement(ns+"szamlaKulsoAzon",externalId));if(sendEmail){xml.Root.Element(ns+"fejlec")!.Element(ns+"szamlaSablon")!.Value="SzlaMost";xml.Root.Element(ns+"vevo")!.Element(ns+"email")!.Value=customer.Email;xml.Root.Element(ns+"vevo")!.Element(ns+"sendEmail")!.Value="true";var seller=xml.Root.Element(ns+"elado")!;seller.Element(ns+"emailTargy")?.Remove();seller.Element(ns+"emailSzoveg")?.Remove();seller.Add(new XElement(ns+"emailTargy","JALLAVAN - TESZT SZÁMLA / HÓA ĐƠN THỬ"),new XElement(ns+"emailSzoveg","Ez egy teszt számla. Nem valós értékesítés. / Đây là hóa đơn thử, không phải giao dịch bán thật."));}var bytes=Encoding.UTF8.GetBytes(xml.ToString());ValidateTestCreate(bytes,externalId,sendEmail,sendEmail?customer.Email:null);return bytes;}
    /// <summary>
    /// The live reference is checked as "JALLAVAN-LIVE-" followed by a 32-digit "N" Guid taken from
    /// index 14. The body is first built and validated as a test document under "JALLAVAN-TEST-"
    /// plus the same Guid, and only then is the reference switched back to the live one and the
    /// test notice and email wording replaced.
    /// </summary>
    public static byte[] BuildLiveCreate(InvoicePreviewSource source,PosCustomer customer,string key,string externalId,bool sendEmail){if(!externalId.StartsWith("JALLAVAN-LIVE-",StringComparison.Ordinal)||!Guid.TryParseExact(externalId[14..],"N",out _))throw new InvalidOperationException("INVOICE_LIVE_REFERENCE_INVALID");var xml=Read(BuildCreate(source,customer,key,"JALLAVAN-TEST-"+externalId[14..],sendEmail));XNamespace ns="http://www.szamlazz.hu/xmlszamla";xml.Root!.Element(ns+"beallitasok")!.Element(ns+"szamlaKulsoAzon")!.Value=externalId;xml.Root.Element(ns+"fejlec")!.Element(ns+"megjegyzes")!.Value=source.Rounding==0?"":$"Készpénzes kerekítés: {source.Rounding.ToString("0.##",CultureInfo.InvariantCulture)} Ft.\nFizetett összeg: {source.Total.ToString("0.##",CultureInfo.InvariantCulture)} Ft.";if(sendEmail){var seller=xml.Root.Element(ns+"elado")!;seller.Element(ns+"emailTargy")!.Value="JALLAVAN - Számla";seller.Element(ns+"emailSzoveg")!.Value="Tisztelt Vásárlónk! A vásárlásához tartozó számlát a mellékletben találja. Köszönjük vásárlását!";}var bytes=Encoding.UTF8.GetBytes(xml.ToString());if(xml.Root.Element(ns+"fejlec")!.Element(ns+"elonezetpdf")!.Value!="false"||xml.Root.Element(ns+"fejlec")!.Element(ns+"szamlaSablon")!.Value!=(sendEmail?"SzlaMost":"Szla8cm")||xml.Root.Element(ns+"vevo")!.Element(ns+"sendEmail")!.Value!=(sendEmail?"true":"false"))throw new InvalidOperationException("INVOICE_LIVE_GUARD");return bytes;}
    public static void ValidateTestCreate(byte[] xml,string externalId)=>ValidateTestCreate(xml,externalId,false,null);
    /// <summary>
    /// The reference must start with JALLAVAN-TEST- and appear as szamlaKulsoAzon, and elonezetpdf
    /// must be false. The template, sendEmail flag and buyer email must match the mode: Szla8cm,
    /// false and empty without email, or SzlaMost, true and exactly the recipient with it. With
    /// email, the recipient must also be non-blank and pass InvoiceDelivery.HasEmail on a throwaway
    /// customer built around it. Malformed XML fails in Read before the guard.
    /// </summary>
    public static void ValidateTestCreate(byte[] xml,string externalId,bool sendEmail,string? recipient){var root=Read(xml).Root!;XNamespace ns="http://www.szamlazz.hu/xmlszamla";if(!externalId.StartsWith("JALLAVAN-TEST-",StringComparison.Ordinal)||root.Name!=ns+"xmlszamla"||root.Element(ns+"beallitasok")?.Element(ns+"szamlaKulsoAzon")?.Value!=externalId||root.Element(ns+"fejlec")?.Element(ns+"elonezetpdf")?.Value!="false"||root.Element(ns+"fejlec")?.Element(ns+"szamlaSablon")?.Value!=(sendEmail?"SzlaMost":"Szla8cm")||root.Element(ns+"vevo")?.Element(ns+"sendEmail")?.Value!=(sendEmail?"true":"false")||root.Element(ns+"vevo")?.Element(ns+"email")?.Value!=(sendEmail?recipient:"")||(sendEmail&&string.IsNullOrWhiteSpace(recipient))||(sendEmail&&!InvoiceDelivery.HasEmail(new(Guid.NewGuid(),0,"",false,"","","","","","","",recipient))))throw new InvalidOperationException("INVOICE_TEST_ONLY_GUARD");}
    public async Task<TestInvoiceProviderDocument> CancelAsync(string invoiceNumber,string externalId,CancellationToken ct){
        // The prefix follows the instance mode, so a live instance can cancel only JALLAVAN-LIVE-
        // references.
        if(string.IsNullOrWhiteSpace(invoiceNumber)||!externalId.StartsWith(ExternalPrefix,StringComparison.Ordinal))throw new ArgumentException("INVOICE_TEST_CANCEL_INVALID");
        XNamespace ns="http://www.szamlazz.hu/xmlszamlast";
        // Uses Budapest time like BuildCreate, so near midnight this date can differ from the UTC
        // date.
        var today=DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow,"Europe/Budapest").DateTime).ToString("yyyy-MM-dd");
        var xml=new XDocument(new XElement(ns+"xmlszamlast",new XElement(ns+"beallitasok",new XElement(ns+"szamlaagentkulcs",testKey),new XElement(ns+"eszamla","false"),new XElement(ns+"szamlaLetoltes","true"),new XElement(ns+"szamlaKulsoAzon",externalId)),new XElement(ns+"fejlec",new XElement(ns+"szamlaszam",invoiceNumber),new XElement(ns+"keltDatum",today),new XElement(ns+"tipus","SS")),new XElement(ns+"elado"),new XElement(ns+"vevo",new XElement(ns+"email",""))));
        // Inserted before szamlaKulsoAzon so that valaszVerzio sits between szamlaLetoltes and the
        // reference; appending would put it last.
        xml.Root!.Element(ns+"beallitasok")!.Element(ns+"szamlaKulsoAzon")!.AddBeforeSelf(new XElement(ns+"valaszVerzio","2"));
        xml.Root.Element(ns+"fejlec")!.Add(new XElement(ns+"szamlaSablon","Szla8cm"));
        // The reply goes through Post, so it must yield an invoice number and a PDF just as a
        // create does.
        return await Post("action-szamla_agent_st",Encoding.UTF8.GetBytes(xml.ToString()),ct);
    }
    /// <summary>
    /// Looks up by external reference only. Error code 7 maps to null, including a header "007"
    /// because Post normalizes it; every other failure propagates.
    /// </summary>
    public async Task<TestInvoiceProviderDocument?>FindAsync(string externalId,CancellationToken ct){if(!externalId.StartsWith(ExternalPrefix,StringComparison.Ordinal))throw new ArgumentException("INVOICE_TEST_REFERENCE_INVALID");XNamespace ns="http://www.szamlazz.hu/xmlszamlapdf";var xml=new XDocument(new XElement(ns+"xmlszamlapdf",new XElement(ns+"szamlaagentkulcs",testKey),new XElement(ns+"valaszVerzio","2"),new XElement(ns+"szamlaKulsoAzon",externalId)));try{return await Post("action-szamla_agent_pdf",Encoding.UTF8.GetBytes(xml.ToString()),ct);}catch(InvalidOperationException e)when(e.Message=="INVOICE_PROVIDER_ERROR_7")
        {
            return null;
        }}
    /// <summary>
    /// DTDs are prohibited, no resolver is used, and documents over 20,000,000 characters fail to
    /// load.
    /// </summary>
    private static XDocument Read(byte[] bytes){using var stream=new MemoryStream(bytes);using var reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=20_000_000});return XDocument.Load(reader);}
    private async Task<TestInvoiceProviderDocument>Post(string action,byte[] xml,CancellationToken ct)
    {
        using var form=new MultipartFormDataContent();
        using var content=new ByteArrayContent(xml);
        content.Headers.ContentType=new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");
        // The action name travels as the form field name, with test.xml as the file name.
        form.Add(content,action,"test.xml");
        using var response=await Client.PostAsync(SzamlaTaxpayerClient.AgentAddress,form,ct);
        // An error-code header takes priority over the status code and the body.
        if(response.Headers.TryGetValues("szlahu_error_code",out var codes))
        {
            string code=codes.FirstOrDefault()??"";
            // The header text is URL-decoded and every occurrence of the key is masked. Only the
            // first 1000 characters reach Diagnostic, so a 1500-character message is cut to 1000.
            string message=response.Headers.TryGetValues("szlahu_error",out var values)?WebUtility.UrlDecode(values.FirstOrDefault()??""):"";
            message=message.Replace(testKey,"[REDACTED]",StringComparison.Ordinal);
            Diagnostic?.Invoke("Provider code "+code+": "+message[..Math.Min(message.Length,1000)]);
            // Uses the parsed integer, so "012" becomes INVOICE_PROVIDER_ERROR_12, and a
            // non-numeric code becomes UNKNOWN.
            throw new InvalidOperationException("INVOICE_PROVIDER_ERROR_"+(int.TryParse(code,out var n)?n.ToString():"UNKNOWN"));
        }
        response.EnsureSuccessStatusCode();
        var bytes=await response.Content.ReadAsByteArrayAsync(ct);
        if(bytes.Length>20_000_000)throw new InvalidOperationException("INVOICE_PROVIDER_RESPONSE_TOO_LARGE");
        // The number is percent-decoded. The header total is null when it is missing or not an
        // invariant decimal.
        var number=response.Headers.TryGetValues("szlahu_szamlaszam",out var headerValues)?Uri.UnescapeDataString(headerValues.FirstOrDefault()??""):"";
        decimal?headerTotal=response.Headers.TryGetValues("szlahu_bruttovegosszeg",out var total)?ParseOptionalAmount(total.FirstOrDefault()):null;
        // A raw PDF body must have its number in the header, and its total comes only from the
        // header, so it may be null.
        if(bytes.AsSpan().StartsWith("%PDF-"u8)){
            if(string.IsNullOrWhiteSpace(number))throw new InvalidOperationException("INVOICE_PROVIDER_NUMBER_MISSING");
            return new TestInvoiceProviderDocument(number,bytes,headerTotal);
        }
        var doc=Read(bytes);
        // A missing sikeres counts as failure, and hibakod is normalized to an integer when it
        // parses.
        if(FindText("sikeres",doc)!="true")throw new InvalidOperationException("INVOICE_PROVIDER_ERROR_"+(int.TryParse(FindText("hibakod",doc),out var code)?code.ToString():"UNKNOWN"));
        // A blank body number falls back to the header number.
        string providerNumber=FindText("szamlaszam",doc);if(providerNumber.Length==0)providerNumber=number;
        // A missing pdf element gives an empty array, which then fails the signature check.
        var pdf=Convert.FromBase64String(FindText("pdf",doc));
        if(providerNumber.Length==0||!pdf.AsSpan().StartsWith("%PDF-"u8))throw new InvalidOperationException("INVOICE_PROVIDER_DOCUMENT_INVALID");
        // The header total wins; szamlabrutto from the body is used only when the header total is
        // null.
        return new TestInvoiceProviderDocument(providerNumber,pdf,headerTotal??ParseOptionalAmount(FindText("szamlabrutto",doc)));
    }
    /// <summary>
    /// NumberStyles.Number with invariant culture accepts a sign, a point and comma group
    /// separators, so "1,234.50" gives 1234.50. Null, empty or other text throws.
    /// </summary>
    internal static decimal ParseAmount(string?value)=>decimal.TryParse(value,NumberStyles.Number,CultureInfo.InvariantCulture,out var n)?n:throw new InvalidOperationException("INVOICE_PROVIDER_AMOUNT_INVALID");
    /// <summary>
    /// Parses the same way, but returns null instead of throwing.
    /// </summary>
    internal static decimal?ParseOptionalAmount(string?value)=>decimal.TryParse(value,NumberStyles.Number,CultureInfo.InvariantCulture,out var n)?n:null;
    /// <summary>
    /// Matches by local name in any namespace, takes the first in document order, and returns empty
    /// when no element matches.
    /// </summary>
    private static string FindText(string name,XDocument doc)=>doc.Descendants().FirstOrDefault(x=>x.Name.LocalName==name)?.Value??"";
}
