/*
 * Adapts IIndexField to ICbIndexField by forwarding Id and Label. IndexFields converts a whole
 * array at once.
 */
using System;
using System.Linq;
using Kofax.Eclipse.Base;

namespace GALRANIA.Interfaces
{
  internal class CbIndexField: ICbIndexField
  {
    private readonly IIndexField m_IndexField;

    public Guid Id { get { return m_IndexField.Id; } }
    public string Label { get { return m_IndexField.Label; } }

    #region Interface Methods

    internal CbIndexField(IIndexField indexField)
    {
      m_IndexField = indexField;
    }

    #endregion

    /// <summary>
    /// The result is a new array with the same length and order as the input.
    /// </summary>
    internal static ICbIndexField[] IndexFields(IIndexField[] indexFields)
    {
      return indexFields.Select(indexField => new CbIndexField(indexField)).Cast<ICbIndexField>().ToArray();
    }
  }
}
