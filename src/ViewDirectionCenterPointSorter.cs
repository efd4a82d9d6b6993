/*
 * Orders points, GL data and renderable items by their center's product with a fixed view
 * direction, largest value first. Items and GL data are reduced to their center points, and the
 * Vectorf comparison decides the order. Null points compare as equal.
 */
using MeldeRix.AbstractRendering;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Util;
using System;
using System.Collections.Generic;

namespace MeldeRix
{
  public class ViewDirectionCenterPointSorter : IComparer<Vectorf>, IComparer<GlData>, IComparer<RenderableItem>
  {
    private readonly Vectorf m_viewDirection;

    public ViewDirectionCenterPointSorter()
    {
      // The direction is read from the OpenGL utilities instance once, at construction.
      m_viewDirection = OpenGLUtilities.GetInstance().GetViewDirection();
    }

    public ViewDirectionCenterPointSorter(Vectorf viewDir)
    {
      m_viewDirection = viewDir;
    }

    public int Compare(RenderableItem a, RenderableItem b)
    {
      return Compare(a.GetCenterPoint(), b.GetCenterPoint());
    }

    public int Compare(GlData a, GlData b)
    {
      return Compare(a.Center, b.Center);
    }

    public int Compare(Vectorf aPt, Vectorf bPt)
    {
      if (aPt is null || bPt is null)
      {
        return 0;
      }

      var aVal = aPt * m_viewDirection;
      var bVal = bPt * m_viewDirection;
      // Reversed comparison sorts in descending order: with aVal 2 and bVal 5 the result is
      // positive, so b comes before a.
      return bVal.CompareTo(aVal);
    }
  }
}
