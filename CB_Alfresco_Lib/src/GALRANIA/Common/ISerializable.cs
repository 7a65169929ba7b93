/*
 * Contract for objects that carry a type Guid and a label, and that write themselves through a
 * Serializer and read back through a Deserializer.
 */
using System;

namespace GALRANIA.Common {
   public interface ISerializable {
      Guid TypeId { get; }
      string Label { get; }
      ISerializable Deserialize(Deserializer reader);
      void Serialize(Serializer writer);
   }
}
