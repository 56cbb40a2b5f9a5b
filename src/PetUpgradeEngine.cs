/*
 * Drives an emulator through a pet upgrade. It reads the Dark Elixir balance from the Home Village
 * HUD, opens the Pet House, and pages through pet cards looking for the chosen pet. It taps
 * upgrade only after the card and then the confirmation dialog have each matched on two separate
 * captures. Every decision comes from BuildingNavigator.Inspect on a fresh capture. Run gives the
 * whole flow a 90-second limit and Open a 20-second one. Afterwards Run uses Close, under its own
 * 10-second limit, to dismiss any panel it left open.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
public static class PetUpgradeEngine {
 /// <summary>
 /// Allow-list for the wanted pet, checked by exact, case-sensitive match in both Run and
 /// CanConfirm.
 /// </summary>
 public static readonly string[] Names=new[]{"L.A.S.S.I","Electro Owl","Mighty Yak","Unicorn","Frosty","Diggy","Poison Lizard","Phoenix","Spirit Fox","Angry Jelly","Sneezy","Greedy Raven"};
 public static bool CanConfirm(string wanted,long? dark,bool busy,BuildingNavigator.HeroCard card,BuildingNavigator.Location confirmation){
  // True only if every check holds. The card must be an upgradeable, non-red card priced in
  // resource 2, with a positive cost the balance covers. The confirmation must show at least 10
  // matches, the same pet, resource and cost, and a location of exactly (1120,788), the point Run
  // taps. A null balance, card or confirmation gives false. Example: a cost of 5000 against a dark
  // balance of 4999 gives false.
  return Names.Contains(wanted)&&!busy&&dark.HasValue&&card!=null&&card.name==wanted&&card.state=="upgrade"&&!card.red&&card.resource==2&&card.cost>0&&dark.Value>=card.cost&&confirmation!=null&&confirmation.screen=="confirmation"&&confirmation.matches>=10&&confirmation.name==wanted&&!confirmation.red&&confirmation.resource==2&&confirmation.cost==card.cost&&confirmation.x==1120&&confirmation.y==788;}
 static Task<BuildingNavigator.Location> Inspect(Bitmap image,string mode,CancellationToken token){return BuildingNavigator.Inspect(image,"@pet-"+mode,token);}
 /// <summary>
 /// Returns true at once if the pets or busy screen already shows, and false away from the Home
 /// Village. A "building" result is tapped and rechecked for "selected" after 450 ms. Failing that,
 /// it falls back to BuildingNavigator.Select. It then needs "selected" with at least 10 matches
 /// before tapping that point to open the menu. When only the internal 20-second timeout fires it
 /// returns false, but cancellation of the caller's token is rethrown.
 /// </summary>
 static async Task<bool> Open(EmulatorInstance device,CancellationToken token,Action<string> report){using(var search=CancellationTokenSource.CreateLinkedTokenSource(token)){search.CancelAfter(20000);var t=search.Token;try{var selected=false;using(var frame=await HomeAttackEngine.Capture(device,t)){var state=await Inspect(frame.Image,"controls",t);if(state!=null&&(state.screen=="pets"||state.screen=="busy"))return true;if(frame.Screen!=GameScreen.HomeVillage)return false;selected=state!=null&&state.screen=="selected";if(state!=null&&state.screen=="building"){await HomeAttackEngine.Tap(device,new Point(state.x,state.y),t);await Task.Delay(450,t);using(var fresh=await HomeAttackEngine.Capture(device,t)){var check=await Inspect(fresh.Image,"controls",t);selected=check!=null&&check.screen=="selected";}}}if(!selected&&!await BuildingNavigator.Select(device,"Pet House",t,report))return false;using(var selectedFrame=await HomeAttackEngine.Capture(device,t)){var state=await Inspect(selectedFrame.Image,"controls",t);if(state==null||state.screen!="selected"||state.matches<10)return false;await HomeAttackEngine.Tap(device,new Point(state.x,state.y),t);}await Task.Delay(450,t);using(var menu=await HomeAttackEngine.Capture(device,t)){var state=await Inspect(menu.Image,"controls",t);return state!=null&&(state.screen=="pets"||state.screen=="busy");}}catch(OperationCanceledException){token.ThrowIfCancellationRequested();return false;}}}
 /// <summary>
 /// Makes at most two passes. The pets or busy screen is closed at (1355,84) and a confirmation
 /// dialog at (1414,68), and the second pass handles whatever screen that leaves. A pass that finds
 /// neither ends the loop.
 /// </summary>
 static async Task Close(EmulatorInstance device,CancellationToken token){
  for(var i=0;i<2;i++){using(var frame=await HomeAttackEngine.Capture(device,token)){
  var state=await Inspect(frame.Image,"controls",token);
  if(state!=null&&(state.screen=="pets"||state.screen=="busy"))await HomeAttackEngine.Tap(device,new Point(1355,84),token);
  else{var detail=await Inspect(frame.Image,"confirm",token);if(detail==null||detail.screen!="confirmation")break;await HomeAttackEngine.Tap(device,new Point(1414,68),token);}
  await Task.Delay(250,token);}}}
 /// <summary>
 /// opened records that the panel may be showing, so the cleanup after work closes it. An
 /// already-open pets menu is closed first, because the HUD can only be read on the Home Village.
 /// The balance is read once here and reused for every later cost check. The flow continues only
 /// when ReadyResources sets bit 4.
 /// </summary>
 public static async Task Run(EmulatorInstance device,HomeVillageProfile profile,CancellationToken token,Action<string> report,bool inspectOnly=false){if(!profile.PetUpgrades)return;var wanted=profile.PetPriority;if(!Names.Contains(wanted)){report("Choose a pet to upgrade.");return;}if(!BuildingNavigator.Enabled){report("Pet recognition unavailable; continuing tasks.");return;}var opened=false;using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(token)){timeout.CancelAfter(90000);var t=timeout.Token;Func<Task> work=async()=>{using(var initial=await HomeAttackEngine.Capture(device,t)){var state=await Inspect(initial.Image,"controls",t);if(state!=null&&state.screen=="busy"){opened=true;report("A pet is already upgrading; continuing tasks.");return;}if(state!=null&&state.screen=="pets"){opened=true;await Close(device,t);opened=false;}}long? balance;using(var home=await HomeAttackEngine.Capture(device,t)){if(home.Screen!=GameScreen.HomeVillage){report("Waiting for the Home Village before checking pets.");return;}var resources=ResourceScanner.ReadHud(home.Image);balance=resources.DarkElixir;if(!balance.HasValue){report("Dark Elixir unreadable; pet upgrade deferred.");return;}if((BuilderUpgradeEngine.ReadyResources(profile,resources)&4)==0){report("Waiting for more Dark Elixir before upgrading "+wanted+" (90% required).");return;}}report("Checking "+wanted+" pet upgrade.");opened=await Open(device,t,report);if(!opened){report("Pet House not identified; continuing tasks.");return;}using(var frame=await HomeAttackEngine.Capture(device,t)){var state=await Inspect(frame.Image,"controls",t);if(state!=null&&state.screen=="busy"){report("A pet is already upgrading; continuing tasks.");return;}}
// Scans at most 8 pages. When a page lacks the pet, the list scrolls and waits 300 ms before the
// next capture.
for(var page=0;page<8;page++){using(var pageFrame=await HomeAttackEngine.Capture(device,t)){
 var menu=await Inspect(pageFrame.Image,"cards",t);if(menu==null||menu.screen!="pets"){report(menu!=null&&menu.screen=="busy"?"A pet is already upgrading.":"Pet menu could not be verified; continuing tasks.");return;}
 // A null cards array is treated as empty.
 var card=(menu.cards??new BuildingNavigator.HeroCard[0]).FirstOrDefault(c=>c.name==wanted);
 if(card!=null){
  if(card.state=="max"){report(wanted+": already at max level.");return;}
  if(card.state!="upgrade"||card.resource!=2||card.cost<=0){report(wanted+": locked, unavailable, or price unreadable.");return;}
  // balance cannot be null here, because Run returned earlier when it had no value.
  if(card.red||balance<card.cost){report("Not enough Dark Elixir for "+wanted+".");return;}
  using(var verify=await HomeAttackEngine.Capture(device,t)){var check=await Inspect(verify.Image,"cards",t);var same=check==null?null:(check.cards??new BuildingNavigator.HeroCard[0]).FirstOrDefault(c=>c.name==wanted);
  // A second capture must show the same upgradeable, non-red card with the same cost and resource,
  // and an x within 3 px. For example, 640 against 644 forces a retry. The fresher card then
  // supplies the tap position.
  if(check==null||check.screen!="pets"||same==null||same.state!="upgrade"||same.red||same.cost!=card.cost||same.resource!=2||Math.Abs(same.x-card.x)>3){report("Pet controls changed; will retry next pass.");return;}card=same;}
  await HomeAttackEngine.Tap(device,new Point(card.x,card.y),t);await Task.Delay(400,t);
  // busy is passed as false because a busy screen has already ended the flow.
  using(var detail=await HomeAttackEngine.Capture(device,t)){var confirmation=await Inspect(detail.Image,"confirm",t);if(!CanConfirm(wanted,balance,false,card,confirmation)){report(wanted+": upgrade confirmation did not match; continuing tasks.");return;}
  // A second confirmation capture must agree as well, so a dialog that changed between captures is
  // not confirmed.
  using(var fresh=await HomeAttackEngine.Capture(device,t)){var confirmedCheck=await Inspect(fresh.Image,"confirm",t);if(!CanConfirm(wanted,balance,false,card,confirmedCheck)){report("Pet confirmation changed; will retry next pass.");return;}}
  // Stops before the final tap. opened stays true, so the cleanup still closes the dialog.
  if(inspectOnly){report("Verified "+wanted+" upgrade for "+card.cost+" Dark Elixir; inspection only.");return;}
  // Taps the point CanConfirm required. After 700 ms, only a busy status naming this pet counts as
  // started.
  report("Upgrading "+wanted+".");await HomeAttackEngine.Tap(device,new Point(1120,788),t);}await Task.Delay(700,t);using(var after=await HomeAttackEngine.Capture(device,t)){var status=await Inspect(after.Image,"status",t);report(status!=null&&status.screen=="busy"&&status.name==wanted?"Started upgrading "+wanted+".":wanted+" upgrade result not yet confirmed; will recheck next pass.");}return;}}
await EmulatorEngine.ScrollPetList(device,t);await Task.Delay(300,t);}
report(wanted+": not found in the Pet House; continuing tasks.");};
// If the caller's token was cancelled, the exception is rethrown. Otherwise only the 90-second
// limit expired, and that is reported.
try{await work();}
catch(OperationCanceledException){token.ThrowIfCancellationRequested();report("Pet upgrade check timed out; continuing tasks.");}
catch(Exception ex){report("Pet upgrade check unavailable: "+ex.Message);}
// Cleanup runs only if the caller has not cancelled. It gets a fresh 10-second source, because the
// 90-second one may already have expired.
if(opened&&!token.IsCancellationRequested){using(var cleanup=CancellationTokenSource.CreateLinkedTokenSource(token)){cleanup.CancelAfter(10000);try{await Close(device,cleanup.Token);}catch(OperationCanceledException){token.ThrowIfCancellationRequested();}catch(Exception){report("Pet panel close could not be verified.");}}}}}
}
