/*
 * Runs the sabotage conversation as a table of dialog line ids mapped to handlers: the player
 * picks a rival, a prank family and a variant, and the order goes to the world as a command. The
 * static Victim, Target and Mode fields carry these choices between steps. They also survive the
 * dialog restart that SabotageTargetMenus triggers after a plane or route is picked, which
 * re-enters at 1070, 1090 or 1091. A refusal is either spoken as a line id taken from a "sabo-"
 * reason or ends the dialog.
 */
using System;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using OpenAT.Sim;
using OpenAT.Sim.Items;
using OpenAT.Sim.Core;
using UnityEngine;

namespace OpenAT.View.Rooms.Sabotage {

[DialogScript(Talkers.Sabotage)]
public sealed class SaboDialog:DialogTree
{
    internal static int Victim=-1,Target=-1,Mode;
    public SaboDialog():base("Sabo")
    {
        // Re-entry ids and ids from 10000 up are spoken before any trust check. Otherwise zero
        // trust blocks the talk, and a later visit with no pending prank gets 1022 instead of
        // 1020.
        Open(d=>{var p=d.Player;int id=d.Par1;if(id==2000||id==1070||id==1090||id==1091||id==1071||id>=10000)d.Say(id);
            else if(p.Sabotage.Trust==0)d.Say(1021);else if(id==3000)d.Say(3000);
            else if(id==800)d.Say(p.SpiderTrust?3002:3001);
            else if(!p.Sabotage.AnyPending){d.Say(d.TalkedToA?1022:1020);d.TalkedToA=true;}
            else d.Say(1025);});
        On(new[]{1020,1022,1045,1500},d=>{var o=Others(d);var w=d.World;object[] names=new object[3];for(int k=0;k<3;k++)names[k]=w.Players[o[k]].Airline;d.Choices(1030,1033,ChoiceArgs.OnePerOption,names);
        });
        // Options 1030..1032 index the three rivals from Others. An eliminated rival leads to
        // 1045, which offers the rival list again.
        On(1030,1032,(d,id)=>{Victim=Others(d)[id-1030];d.Say(d.World.Players[Victim].IsOut?1045:1040);});
        On(1040,d=>d.Choices(1047,1049,ChoiceArgs.Same));
        On(1047,d=>Category(d,PrankFamily.PlaneHit,1050));
        On(1048,d=>Category(d,PrankFamily.Reports,1250));
        On(1049,d=>Category(d,PrankFamily.Promotion,1080));
        On(new[]{1050,1250,1080},d=>d.Say(1071));
        // The prank is validated before the plane menu opens; ids 1051..1055 give modes 1..5.
        On(1051,1055,(d,id)=>{var r=d.World.Execute(new SelectPlanePrankCommand(d.Player.Index,Victim,id-1050));if(!r.Ok)Refuse(d,r);else{Mode=id-1050;d.Say(1060);}});
        On(1060,d=>d.OpenMenu(SabotageTargetMenus.Planes(d,MenuIds.SabotagePlane,1070),1071,new Vector2Int(320,220),0.17f));
        On(1070,d=>Order(d,PrankFamily.PlaneHit,Mode,Target));
        On(1251,1254,(d,id)=>Order(d,PrankFamily.Reports,id-1250,-1,1160));
        On(1081,1084,(d,id)=>Order(d,PrankFamily.Promotion,id-1080,-1,1160));
        // A positive check result is a line id to say, a negative one ends the dialog, and zero
        // opens the plane menu.
        On(1085,d=>{int n=SabotageEngine.CheckOrder(d.World,d.Player,Victim,PrankFamily.Promotion,5,-1,false);if(n>0){d.Say(n,VictimAirline(d));return;}if(n<0){d.End();return;}
            d.OpenMenu(SabotageTargetMenus.Planes(d,MenuIds.SabotagePlane,1090),1071,new Vector2Int(320,220),0.17f);});
        On(1090,d=>Order(d,PrankFamily.Promotion,5,Target,1160));
        On(1086,d=>{int n=SabotageEngine.CheckOrder(d.World,d.Player,Victim,PrankFamily.Promotion,6,-1,false);if(n>0){d.Say(n,VictimAirline(d));return;}if(n<0){d.End();return;}
            d.OpenMenu(SabotageTargetMenus.Routes(d,1091),1071,new Vector2Int(320,220),0.17f);});
        On(1091,d=>Order(d,PrankFamily.Promotion,6,Target,1160));
        On(3002,d=>{d.World.Execute(new ReceiveRewardCommand(d.Player.Index,10));d.End();});
    }
    /// <summary>
    /// Player 2 gets [0,1,3]: the indices 0..3 in order, without the player's own.
    /// </summary>
    private static int[] Others(DialogSession d){int[] o=new int[3];for(int n=0,k=0;k<4&&n<3;k++)if(k!=d.Player.Index)o[n++]=k;return o;}
    private static int Line(CommandResult r)
    {
        // Only a failed result whose reason is "sabo-" followed by digits yields a line id;
        // anything else returns 0, so Refuse ends the dialog.
        if(r.Ok||r.Reason==null||!r.Reason.StartsWith("sabo-"))return 0;
        int n;if(!int.TryParse(r.Reason.Substring(5),out n))return 0;return n;
    }
    private static void Category(DialogSession d,PrankFamily f,int first)
    {
        if(d.Player.Sabotage.AnyPending){d.Say(1100);return;}
        // A pending prank blocks choosing another one; otherwise the number of offered options
        // sets the upper end of the choice range.
        int n=SabotageEngine.OfferedOptions(d.World,d.Player,f);d.Choices(first,first+n,ChoiceArgs.Same);
    }
    private static void Order(DialogSession d,PrankFamily f,int mode,int target,int success=0)
    {
        var r=d.World.Execute(new OrderPrankCommand(d.Player.Index,Victim,f,mode,target));
        // With success at 0, a paid order ends the dialog instead of saying a confirmation line.
        if(r.Ok){d.Stage.App.Audio.Play("SOUND/pay.raw",1f);if(success>0)d.Say(success);else d.End();}else Refuse(d,r);
    }
    private static void Refuse(DialogSession d,CommandResult r)
    {
        int n=Line(r);if(n>0)d.Say(n,VictimAirline(d));else d.End();
    }
    /// <summary>
    /// Gives empty text while no victim is chosen, since Victim starts at -1.
    /// </summary>
    private static string VictimAirline(DialogSession d)=>Victim<0||Victim>=4?"":d.World.Players[Victim].Airline;
}
}
