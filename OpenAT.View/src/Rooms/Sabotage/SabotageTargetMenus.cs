/*
 * Builds notepad list menus of the chosen victim's planes or rented routes. Picking a row stores
 * its tag in SaboDialog.Target and restarts the sabotage dialog at the given confirmation line,
 * where the order is placed.
 */
using OpenAT.View.Render;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using OpenAT.Sim;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Routes;
using UnityEngine;

namespace OpenAT.View.Rooms.Sabotage {
public static class SabotageTargetMenus
{
    public static NotepadListMenu Planes(DialogSession d,int type,int confirmLine)
    {
        World w=d.World;Player victim=w.Players[SaboDialog.Victim];
        NotepadListMenu m=new NotepadListMenu(type,"gli/list.gli"){Title0=victim.Airline};
        // Tag holds the plane id, which the tooltip looks up and Restart passes on as the target.
        foreach (Plane p in victim.Planes.ToList()) m.Rows.Add(new NotepadListMenu.Row{Name=p.Name,Value=p.Condition+"%",Tag=p.Id});
        var app=d.Stage.App; m.DrawTip=(s,x,y,i)=>{Plane p=victim.Planes.Find((int)m.Rows[i].Tag);Rooms.Makler.PlaneTips.DrawPlane(s,app.Assets,app.Ui.Kit,x+6,y+6,p,null,196,null,null,false,true,22);};
        m.Picked=(i,row)=>Restart(app,(int)row.Tag,confirmLine); return m;
    }
    public static NotepadListMenu Routes(DialogSession d,int confirmLine)
    {
        World w=d.World;Player victim=w.Players[SaboDialog.Victim];
        NotepadListMenu m=new NotepadListMenu(MenuIds.SabotageRoute,"gli/list.gli"){Title0=victim.Airline};
        // RentRoutes is indexed in parallel with RouteTable, so the tag is the route table index.
        // A null entry or rank 0 means the route is not rented.
        for (int i=0;i<victim.RentRoutes.Length&&i<w.RouteTable.Count;i++){RentRoute r=victim.RentRoutes[i];if(r==null||r.Rank==0)continue;Route t=w.RouteTable[i];
            // When both directions are rented, the one with From above To is skipped, so each pair
            // appears once.
            if(t.From>t.To&&Rented(w,victim,t.To,t.From))continue; m.Rows.Add(new NotepadListMenu.Row{Name=w.City(t.From).Name+" - "+w.City(t.To).Name,Value=r.Image+"%",Tag=i});}
        var app=d.Stage.App;m.Picked=(i,row)=>Restart(app,(int)row.Tag,confirmLine);return m;
    }
    private static bool Rented(World w,Player victim,int from,int to){for(int i=0;i<victim.RentRoutes.Length&&i<w.RouteTable.Count;i++)if(victim.RentRoutes[i]!=null&&victim.RentRoutes[i].Rank!=0&&w.RouteTable[i].From==from&&w.RouteTable[i].To==to)return true;return false;}
    /// <summary>
    /// With no current room nothing restarts, but Target is still set.
    /// </summary>
    private static void Restart(Boot.GameApp app,int target,int line){SaboDialog.Target=target;app.Rooms.Current?.StartDialog(Talkers.Sabotage,DialogMedium.Air,line,-1,-1);}
}
}
