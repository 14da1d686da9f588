/*
 * Sends receipt text straight to a Windows print queue as a RAW spool job through winspool calls.
 * BuildJob turns the text into UTF-8 bytes with a reset prefix, a line feed per line and a closing
 * trailer. Submit opens the queue, starts a document and a page, writes the bytes in one call,
 * then ends the page and the document. It reports Submitted, Unavailable or Unknown. PrintDefault
 * uses the printer saved in preferences, falling back to the Windows default. SubmitTester uses
 * the queue of an approval that has passed validation.
 */
using System.Collections;
using System.Collections.Generic;
using Jallavan.M2;
using Jallavan.Application;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace DorleNix;

static class RawPrinter
{
 /// <summary>
 /// Field order matches the level-1 document info that StartDocPrinter is called with. The "RAW"
 /// data type makes the spooler pass the bytes through unchanged.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]private sealed class DocInfo{[MarshalAs(UnmanagedType.LPWStr)]public string Name="Corner Shop nyugta";[MarshalAs(UnmanagedType.LPWStr)]public string? Output;[MarshalAs(UnmanagedType.LPWStr)]public string DataType="RAW";}
 [DllImport("winspool.drv",EntryPoint="GetDefaultPrinter",CharSet=CharSet.Unicode,SetLastError=true)]private static extern bool GetDefaultPrinter(StringBuilder name,ref int size);
 [DllImport("winspool.drv",EntryPoint="OpenPrinter",CharSet=CharSet.Unicode,SetLastError=true)]private static extern bool OpenPrinter(string name,out nint handle,nint defaults);
 [DllImport("winspool.drv",EntryPoint="ClosePrinter",SetLastError=true)]private static extern bool ClosePrinter(nint handle);
 [DllImport("winspool.drv",EntryPoint="StartDocPrinter",CharSet=CharSet.Unicode,SetLastError=true)]private static extern int StartDocPrinter(nint handle,int level,[In] DocInfo info);
 [DllImport("winspool.drv",EntryPoint="EndDocPrinter",SetLastError=true)]private static extern bool EndDocPrinter(nint handle);
 [DllImport("winspool.drv",EntryPoint="AbortPrinter",SetLastError=true)]private static extern bool AbortPrinter(nint handle);
 [DllImport("winspool.drv",EntryPoint="StartPagePrinter",SetLastError=true)]private static extern bool StartPagePrinter(nint handle);
 [DllImport("winspool.drv",EntryPoint="EndPagePrinter",SetLastError=true)]private static extern bool EndPagePrinter(nint handle);
 [DllImport("winspool.drv",EntryPoint="WritePrinter",SetLastError=true)]private static extern bool WritePrinter(nint handle,byte[] bytes,int count,out int written);

 internal static byte[] BuildJob(string text)
 {
 text=text.Replace("[[5T_LOGO]]","CORNER SHOP");
 // ESC @ resets many Epson/thermal-compatible raw printers; LF is then encoded explicitly.
 using var output=new MemoryStream();
 void Text(string value){output.Write(System.Text.Encoding.UTF8.GetBytes(value));}
 // Input "A\nB" becomes the reset, "A\n", "B\n", three blank lines and the trailer. A trailing
 // '\n' in the text adds one extra empty line, and any '\r' stays in front of its LF.
 Text("\x1B@");foreach(var line in text.Split('\n'))Text(line+"\n");Text("\n\n\n\x1DV\0");return output.ToArray();
 }

 public static bool PrintDefault(string text)
 {
 Jallavan.M2.Smoke.DenySideEffect();
 try
 {
  var saved=PosPreferences.Devices.Printer;
  // A saved printer name always wins over the Windows default. Any exception in either path makes
  // this method return false.
  if(!string.IsNullOrEmpty(saved))return Submit(saved,text,"JALLAVAN nyugta")==ReceiptSubmission.Submitted;
  // The first call with an empty buffer only asks for the needed length in characters. A size of
  // zero or less means there is no default printer.
  int size=0;GetDefaultPrinter(new StringBuilder(),ref size);if(size<=0)return false;var name=new StringBuilder(size);if(!GetDefaultPrinter(name,ref size))return false;
  return Submit(name.ToString(),text,"Corner Shop nyugta")==ReceiptSubmission.Submitted;
 }
 catch{return false;}
 }

 internal static ReceiptSubmission SubmitTester(TesterPrinterApproval approval,string text)
 {
  // Validate runs before anything is spooled, and any exception it throws reaches the caller
  // because this method has no catch.
  approval.Validate();
  return Submit(approval.Queue,text,"JALLAVAN TESTER QA - NON FISCAL");
 }

 private static ReceiptSubmission Submit(string queue,string text,string title)
 {
  // If the queue cannot be opened, nothing was spooled, so the result is Unavailable.
  if(!OpenPrinter(queue,out var handle,0))return ReceiptSubmission.Unavailable;
  bool started=false,submitted=false;
  try
  {
   // StartDocPrinter returns a job id or 0. Only failures before a job exists count as
   // Unavailable; later failures give Unknown because data may already be spooled.
   started=StartDocPrinter(handle,1,new DocInfo{Name=title})!=0;if(!started)return ReceiptSubmission.Unavailable;
   if(!StartPagePrinter(handle))return ReceiptSubmission.Unknown;
   var data=BuildJob(text);
   // A short write counts as a failure even when WritePrinter returns true.
   if(!WritePrinter(handle,data,data.Length,out var written)||written!=data.Length||!EndPagePrinter(handle)||!EndDocPrinter(handle))return ReceiptSubmission.Unknown;
   submitted=true;return ReceiptSubmission.Submitted;
  }
  finally
  {
   // An unfinished job that was started is aborted. The handle is closed on every path once the
   // queue was opened.
   if(started&&!submitted)AbortPrinter(handle);
   ClosePrinter(handle);
  }
 }
}
