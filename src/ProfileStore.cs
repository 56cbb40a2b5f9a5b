/*
 * Stores the profile and lifetime statistics as JSON under local application data. It also keeps a
 * history of per-save increases so totals can be filtered by session or time window. SaveStats
 * compares the incoming totals with the stored file and appends any positive difference as a
 * sample tagged with CurrentSessionId. It then writes the file and raises StatisticsChanged.
 * FilterStatistics sums those samples for one range.
 */
using System;using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
public static class ProfileStore {
 /// <summary>
 /// Tags new samples; range 0 in FilterStatistics keeps only samples carrying this id.
 /// </summary>
 public static string CurrentSessionId=Guid.NewGuid().ToString("N");
 public static event Action StatisticsChanged;
 public static void BeginStatisticsSession(){CurrentSessionId=Guid.NewGuid().ToString("N");var e=StatisticsChanged;if(e!=null)e();}
 private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClashPilot");
 private static readonly string ProfilePath = Path.Combine(Folder,"home-village-pro.json");
 private static readonly string StatsPath = Path.Combine(Folder,"statistics.json");
 public static HomeVillageProfile LoadProfile(){return Load(ProfilePath,new HomeVillageProfile());}
 public static LifetimeStatistics LoadStats(){return Load(StatsPath,new LifetimeStatistics());}
 public static void SaveProfile(HomeVillageProfile value){Save(ProfilePath,value);}
 /// <summary>
 /// The stored file must be loaded before Save, so the difference is taken against the last written
 /// totals. Any History already on value is replaced by the stored one.
 /// </summary>
 public static void SaveStats(LifetimeStatistics value){AddStatisticsSample(LoadStats(),value,CurrentSessionId,DateTime.UtcNow);Save(StatsPath,value);var handler=StatisticsChanged;if(handler!=null)handler();}
 public static void AddStatisticsSample(LifetimeStatistics old,LifetimeStatistics value,string session,DateTime now){
  // Each field is clamped at zero, so a drop adds nothing. Example: gold going from 1200 to 1500
  // records 300.
  var delta=new LifetimeStatistics{GoldRaided=Math.Max(0,value.GoldRaided-old.GoldRaided),ElixirRaided=Math.Max(0,value.ElixirRaided-old.ElixirRaided),DarkElixirRaided=Math.Max(0,value.DarkElixirRaided-old.DarkElixirRaided),Attacks=Math.Max(0,value.Attacks-old.Attacks),WallsUpgraded=Math.Max(0,value.WallsUpgraded-old.WallsUpgraded),OneStars=Math.Max(0,value.OneStars-old.OneStars),TwoStars=Math.Max(0,value.TwoStars-old.TwoStars),ThreeStars=Math.Max(0,value.ThreeStars-old.ThreeStars)};
  // A null stored history starts an empty list.
  value.History=new List<StatisticsSample>(old.History??new List<StatisticsSample>());
  // Only saves that raised at least one counter add a sample.
  if(delta.GoldRaided+delta.ElixirRaided+delta.DarkElixirRaided+delta.Attacks+delta.WallsUpgraded+delta.OneStars+delta.TwoStars+delta.ThreeStars>0)value.History.Add(new StatisticsSample{AtUtc=now,Session=session,Values=delta});
 }
 /// <summary>
 /// Range 2 returns the totals unchanged, 0 the current session, 3 the last 30 days, and any other
 /// value the last 7 days. Samples dated after now are skipped.
 /// </summary>
 public static LifetimeStatistics FilterStatistics(LifetimeStatistics totals,int range,string session,DateTime now){
  if(range==2)return totals;
  var r=new LifetimeStatistics();
  foreach(var item in totals.History??new List<StatisticsSample>()){
   if(item.Values==null||item.AtUtc>now)continue;
   // Example: with range 1 and now at day 10, the cutoff is day 3, so a sample from day 2 is
   // skipped.
   if(range==0?item.Session!=session:item.AtUtc<now.AddDays(range==3?-30:-7))continue;
   r.GoldRaided+=item.Values.GoldRaided;r.ElixirRaided+=item.Values.ElixirRaided;r.DarkElixirRaided+=item.Values.DarkElixirRaided;r.Attacks+=item.Values.Attacks;r.WallsUpgraded+=item.Values.WallsUpgraded;r.OneStars+=item.Values.OneStars;r.TwoStars+=item.Values.TwoStars;r.ThreeStars+=item.Values.ThreeStars;
  }
  return r;
 }
 /// <summary>
 /// A missing, unreadable or malformed file yields fallback.
 /// </summary>
 private static T Load<T>(string path,T fallback){try{if(!File.Exists(path))return fallback;using(var stream=File.OpenRead(path))return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);}catch{return fallback;}}
 /// <summary>
 /// Writes a .tmp file first, then replaces the existing file or moves the new one into place.
 /// </summary>
 private static void Save<T>(string path,T value){Directory.CreateDirectory(Folder);var temporaryPath=path+".tmp";using(var stream=File.Create(temporaryPath))new DataContractJsonSerializer(typeof(T)).WriteObject(stream,value);if(File.Exists(path))File.Replace(temporaryPath,path,null);else File.Move(temporaryPath,path);}
}
