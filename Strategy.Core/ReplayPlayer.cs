/*
 * Replays recorded turns through a lockstep game, one turn per Step, or seeks to a tick by
 * restoring the latest checkpoint at or before it and stepping forward. Each checkpoint is checked
 * against recorded hashes before use.
 */
using System;
namespace Strategy.Core {
public sealed class ReplayPlayer {
    public ReplayDocument Document{get;private set;}
    public LockstepGame Game{get;private set;}
    public bool AtEnd=>Game.NextTurn>=Document.Turns.Count;
    public ReplayPlayer(ReplayDocument document){
        // Turns replayed under another format, rules version or content signature are refused.
        if(document==null||document.FormatVersion!=1||document.SimulationVersion!=Rules.Version||document.ContentHash!=ContentSignature.Value)throw new ArgumentException("Replay requires a compatible simulation and content version.");
        Simulation.ValidateSetup(document.Setup);
        if(document.Turns==null||document.Checkpoints==null||document.Turns.Count>1000000)throw new ArgumentException("Invalid replay.");
        Document=document;Game=new LockstepGame(document.Setup);
    }
    public bool Step(){if(AtEnd)return false;Game.Apply(Document.Turns[Game.NextTurn]);return true;}
    public void Seek(int tick){
        tick=Math.Max(0,tick);ReplayCheckpoint best=null;
        // Picks the checkpoint with the greatest tick not past the target, for example 100 of
        // checkpoints 100 and 200 when seeking 150.
        foreach(ReplayCheckpoint c in Document.Checkpoints)if(c.State.Tick<=tick&&(best==null||c.State.Tick>best.State.Tick))best=c;
        LockstepGame game=best==null?new LockstepGame(Document.Setup):new LockstepGame(best.State,best.NextTurn);
        // The restored state's hash must match both the checkpoint and the turn just before
        // NextTurn.
        if(best!=null&&(game.Simulation.Hash()!=best.Hash||best.NextTurn<1||best.NextTurn>Document.Turns.Count||Document.Turns[best.NextTurn-1].StateHash!=best.Hash))throw new InvalidOperationException("Invalid replay checkpoint.");
        Game=game;
        while(!AtEnd&&(Document.Turns[Game.NextTurn].TickStart+Document.Turns[Game.NextTurn].Steps<=tick||tick>=Document.FinalTick))Step();
    }
}
}
