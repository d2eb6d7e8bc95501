/*
 * Event payload carrying a new AccessData, set once and only read afterward.
 */
using Draberia.Data;

namespace Draberia.Events
{
  public class AccessDataChangedEvent
  {
    public AccessDataChangedEvent(AccessData accessData)
    {
      AccessData = accessData;
    }

    public AccessData AccessData { get; }
  }
}
