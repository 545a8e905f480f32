using Opc.Ua;

namespace AggregationServer
{
    /// <summary>
    /// Callback that allows clients to pass a method in which to perform and post processing a <see cref="Variant">local Opc Ua variant</see>.
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public delegate Variant ToLocalVariantHandler(Variant value);
}
