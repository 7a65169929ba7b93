using System.Collections.Generic;

namespace CB_ProductInfo
{
  /// <summary>
  /// Lets an installer ask a component for its installation data, key by key.
  /// </summary>
  public interface ICbProductInfo
  {
    IDictionary<string, string[]> ProductInfos(IDictionary<string, string[]> parameters);
  }
}
