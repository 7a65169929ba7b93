/*
 * Adapts IPage to ICbPage. Number is copied when the wrapper is built and can be changed
 * afterwards. Properties come from IPageEx when it is present, and from an empty dictionary
 * otherwise.
 */
using System;
using System.Collections.Generic;
using Kofax.Eclipse.Base;

namespace GALRANIA.Interfaces
{
  internal class CbPage: ICbPage
  {
    private readonly IPage m_Page;

    /// <summary>
    /// Starts as the wrapped page's Number. Setting it changes only this wrapper and is not written
    /// back to the IPage.
    /// </summary>
    public int Number { get; set; }
    public int SheetNumber { get { return m_Page.SheetNumber; } }
    public string OutputFileName { get { return m_Page.OutputFileName; } }
    public DateTime CreationDateTime { get { return m_Page.CreationDateTime; } }

    public IDictionary<String, String> Properties
    {
      get
      {
        var page = m_Page as IPageEx;
        if (page == null)
          return new Dictionary<String, String>();
        else
          return page.Properties;
      }
    }

    #region Interface Methods

    internal CbPage(IPage page)
    {
      m_Page = page;
      Number = page.Number;
    }

    #endregion
  }
}
