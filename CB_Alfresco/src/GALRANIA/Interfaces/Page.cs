/*
 * Reverse adapter that presents an ICbPage as the host's IPageEx for page converters. Number
 * follows the ICbPage's Number, which on a CbPage may have been reassigned since construction.
 */
using System;
using System.Collections.Generic;
using Kofax.Eclipse.Base;

namespace GALRANIA.Interfaces
{
  // ReSharper disable once InconsistentNaming
  internal class Page: IPageEx
  {
    private readonly ICbPage m_Page;

    public int Number { get { return m_Page.Number; } }
    public int SheetNumber { get { return m_Page.SheetNumber; } }
    public DateTime CreationDateTime { get { return m_Page.CreationDateTime; } }
    public string OutputFileName { get { return m_Page.OutputFileName; } }

    public IDictionary<string, string> Properties { get { return m_Page.Properties; } }

    #region Interface Methods

    internal Page(ICbPage page)
    {
      m_Page = page;
    }

    #endregion
  }
}
