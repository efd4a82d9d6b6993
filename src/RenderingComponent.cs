/*
 * Base for rendering components that pass a simulation position and resource release down a tree
 * of child components. Children are found lazily by reflection on the first ChildComponents access
 * and can then be adjusted through AddChild and RemoveChild. RenderItem stamps each item with the
 * current position and either draws it, defers it as transparent, or skips it, according to its
 * visibility.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MeldeRix.CNCSimVisualization;

namespace MeldeRix
{
  /// <summary>Defines a component which can be rendered, and has
  /// a user controlled visibility state
  /// </summary>
  public abstract class RenderingComponent : IGraphicsResource
  {
    private List<RenderingComponent> m_childComponents = null;
    private SimulationPosition m_simulationPosition = null;

    /// <summary>
    /// Draws the contents of this object with the given parameters which specify how the content
    /// should be rendered
    /// </summary>
    public abstract void Draw(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems, ICollection<IOverlayDrawCallback> overlays);

    public RenderingComponent(DataProvider data, ISimStreamParameterAdapter parameters, IRendering mainRender)
    {
      SimulationData = data;
      SimulationParameters = parameters;
      MainRendering = mainRender;

      m_simulationPosition = null;
      m_childComponents = null;
    }

    #region Protected Members

    protected DataProvider SimulationData { get; private set; }

    protected ISimStreamParameterAdapter SimulationParameters { get; private set; }

    /// <summary>
    /// Built on first access, so subclass fields are already set when reflection reads them.
    /// </summary>
    private List<RenderingComponent> ChildComponents
    {
      get
      {
        if (m_childComponents == null)
        {
          m_childComponents = new List<RenderingComponent>();
          UpdateChildComponents();
        }

        return m_childComponents;
      }
    }

    protected IRendering MainRendering { get; private set; }

    #endregion Protected Members

    #region Public Methods

    public SimulationPosition SimulationPosition
    {
      set
      {
        m_simulationPosition = value;
        // Propagates recursively, since each child's setter repeats this for its own children.
        foreach (var child in ChildComponents)
        {
          // Child entries can be null when a component field held null at discovery time.
          if (child != null)
          {
            child.SimulationPosition = value;
          }
        }
      }
      get
      {
        return m_simulationPosition;
      }
    }

    /// <summary>
    /// Recurses through the child tree; subclasses overriding this should call the base to keep
    /// children released.
    /// </summary>
    public virtual void FreeResources()
    {
      foreach (var child in ChildComponents)
      {
        if (child != null)
        {
          child.FreeResources();
        }
      }
    }

    #endregion Public Methods

    #region Protected Methods

    /// <summary>
    /// Appends to m_childComponents, so it must run only after the list exists, as the
    /// ChildComponents getter ensures.
    /// </summary>
    protected void UpdateChildComponents()
    {
      var currentType = this.GetType();
      var renderingComponentType = typeof(RenderingComponent);
      // DeclaredOnly limits the search to fields of the runtime type itself; component fields
      // declared in an intermediate base class are not found.
      var fields = currentType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
      foreach (var field in fields)
      {
        var fieldType = field.FieldType;
        // Matches any field typed as RenderingComponent or a subtype; field values are read once,
        // so later reassignment is not seen.
        if (renderingComponentType.IsAssignableFrom(fieldType))
        {
          // This is a subComponent and therefore is added to the child component list.
          m_childComponents.Add((RenderingComponent)field.GetValue(this));
        }
      }
    }

    protected void AddChild(RenderingComponent child)
    {
      // It is assumed that the rendering component list is updated via
      // UpdateChildComponents after a child is added. 
      if (m_childComponents != null && m_childComponents.Contains(child) == false)
      {
        m_childComponents.Add(child);
      }
    }

    protected void RemoveChild(RenderingComponent child)
    {
      if (m_childComponents != null)
      {
        // Removes the first matching entry; does nothing before discovery.
        m_childComponents.Remove(child);
      }
    }

    protected void RenderItem(RenderableItem item, ICollection<RenderableItem> transparentItems, RenderingOptions renderingOptions)
    {
      // Set first so GetVisibility and Draw see the current move.
      item.SimulationPosition = SimulationPosition;
      Util.ComponentVisibility visibility = item.GetVisibility();
      switch (visibility)
      {
        case Util.ComponentVisibility.Transparent:
          // Transparent items are deferred to the caller's list when rendering, but drawn at once
          // when picking so they still get a picking id.
          if (renderingOptions.IsPicking == false)
          {
            transparentItems.Add(item);
            if ( UbvsIniParams.ShowDebugUi )
              item.DrawCenterPoint();
          }
          else
            item.Draw(renderingOptions);
          break;

        case Util.ComponentVisibility.Show:
          item.Draw(renderingOptions);
          break;

        case Util.ComponentVisibility.Hide:
          break;

        default:
          // Any visibility value other than these three is rejected.
          throw new InvalidOperationException();
      }
    }

    protected void RenderItems(IEnumerable<RenderableItem> items, ICollection<RenderableItem> transparentItems, RenderingOptions renderingOptions)
    {
      foreach (var item in items)
      {
        RenderItem(item, transparentItems, renderingOptions);
      }
    }

    #endregion Protected Methods
  }
}
