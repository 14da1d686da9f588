/*
 * Switches synthetic QA mode on and keeps its evidence trail. Start checks the run root under
 * CandidatePaths, creates it, sets Enabled and journals START. After that, Event adds each stage
 * to Events and to a JSONL file, and Finish writes the exit record. RequireMode and DenySideEffect
 * let other code demand or refuse the mode.
 */
namespace Jallavan.M2;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
/// <summary>Synthetic evidence only; never changes product, pricing, catalogue, cash or receipt behavior.</summary>
public static class Smoke{public static bool Enabled{get;private set;}
 public static readonly List<object> Events=new();
 public static void RequireMode(){if(!Enabled)throw new InvalidOperationException("SYNTHETIC_SMOKE_MODE_REQUIRED");}
 /// <summary>
 /// A fresh run refuses any existing file or directory at the root. A resumed run skips this check
 /// so it can reuse the earlier database.
 /// </summary>
 public static void Start(){if(!CandidatePaths.Resuming&&(Directory.Exists(CandidatePaths.Root)||File.Exists(CandidatePaths.Root)))throw new IOException("SMOKE_ROOT_EXISTS_NO_REUSE");
  // Walks from the root up through every existing ancestor and refuses if any of them is a reparse
  // point.
  for(var d=new DirectoryInfo(CandidatePaths.Root);d!=null;d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("SMOKE_REPARSE_REFUSED");
  if(CandidatePaths.Resuming&&!File.Exists(Path.Combine(CandidatePaths.Root,"operational-qa.db")))throw new IOException("QA_RESUME_DB_MISSING");
  // Enabled turns true only after every check passes and the directory exists, so the START event
  // can reach the journal.
  Directory.CreateDirectory(CandidatePaths.Root);Enabled=true;Event("START",new{ProcessId=Environment.ProcessId,ProcessStartUtc=Process.GetCurrentProcess().StartTime.ToUniversalTime(),Claim="SYNTHETIC QA ONLY"});}
 public static void Event(string stage,object? detail=null){if(!Enabled)return;var e=new{At=DateTimeOffset.UtcNow,Stage=stage,Detail=detail};Events.Add(e);File.AppendAllText(Path.Combine(CandidatePaths.Root,"ui-journal.jsonl"),JsonSerializer.Serialize(e)+"\n");}
 public static void DenySideEffect(){if(Enabled)throw new InvalidOperationException("SMOKE_DEVICE_AND_MUTATION_DISABLED");}
 /// <summary>
 /// A resumed run writes an exit file named after its process, so earlier exit records stay in
 /// place. Any nonzero code gives BLOCKED.
 /// </summary>
 public static void Finish(int exit){if(!Enabled)return;Event("EXIT",new{Code=exit});File.WriteAllText(Path.Combine(CandidatePaths.Root,CandidatePaths.Resuming?"exit-"+Environment.ProcessId+".json":"exit.json"),JsonSerializer.Serialize(new{code=exit,verdict=exit==0?"COLLECTION_COMPLETE_INDEPENDENT_REVIEW_REQUIRED":"BLOCKED",events=Events.Count}));}
}
public sealed class SmokeCart<T>:ObservableCollection<T>{}
