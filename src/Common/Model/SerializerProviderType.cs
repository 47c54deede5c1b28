namespace MovieMaker.Common.Model
{
    public enum SerializerProviderType
    {
        SerializerJsonNet,
        SerializerXml,
        ProtobufNet,
        vision
    }
}
