/*
 * An operation of verify moves that adds a stock spindle mode, set to AUTOMATIC by the
 * constructor, and a per-component mesh replacement map, which stays null until assigned.
 */
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using System;
using System.Collections.Generic;

namespace MeldeRix
{
  [Serializable]
  public class VerifyOperation : Operation<VerifyMove>
  {
    public VerifierStockSpindleMode StockSpindleMode { get; set; }

    public Dictionary<LatheComponents, Meshf> MeshReplacements { get; set; }

    public VerifyOperation(OperationInfo opInfo, Optional<ToolWithMetaData> tool, Optional<ToolChangeInfo> toolChangeInfo)
      : base(opInfo, tool, toolChangeInfo)
    {
      StockSpindleMode = VerifierStockSpindleMode.AUTOMATIC;
    }
  }
}
