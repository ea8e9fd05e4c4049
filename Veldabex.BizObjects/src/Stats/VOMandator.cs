/*
 * Wraps a mandator Guid as an immutable value object exposed through ID.
 */
namespace Veldabex.BizObjects.Stats {
  using System;

  #region Value objects

  public class VOMandator
  {
    private Guid id = Guid.Empty;
    public Guid ID { get { return id; } }

    public VOMandator(Guid id) 
    {
      this.id = id;
    }

  }

  #endregion
}
