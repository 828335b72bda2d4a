using System;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

using ValviRex.Core.Expressions;
using ValviRex.Core.Text;

using static ValviRex.Core.shgub;

namespace ValviRex.Core.Serialization;

/// <summary>
/// Represents a convertor to and from <see cref="object"/>.
/// </summary>
internal abstract class ObjectConverter : JsonConverter
{
    /// <inheritdoc cref="JsonConverter.ReadJson(JsonReader, Type, object, JsonSerializer)"/>
    public sealed override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer)
    {
        try
        {
            // Null and Undefined tokens are handled here so that inheritors' Read is only ever
            // called with a real value token.
            if (reader.TokenType.IsOneOf(JsonToken.Null, JsonToken.Undefined))
            {
                // Reference types and Nullable<T> accept null; any other value type cannot, so the
                // token is rejected rather than returned as null.
                if (!type.IsNullable())
                {
                    throw new JsonSerializationException(ogpkt(5803));
                }

                return null;
            }

            return Read(reader, type, existing, serializer);
        }
        catch (Exception ex)
        {
            // Every failure, including the rejection just above, is wrapped once more with the
            // target type and the reader path, so callers can find the failing JSON location.
            throw new JsonSerializationException(
                string.Format(ogpkt(5531), type, reader.Path), ex);
        }
    }

    /// <inheritdoc cref="JsonConverter.WriteJson(JsonWriter, object, JsonSerializer)"/>
    public sealed override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        // Null never reaches Write, so inheritors may assume a value; the ArgumentNullException
        // here is thrown before the try and is not wrapped.
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        try
        {
            Write(writer, value, serializer);
        }
        catch (Exception ex)
        {
            // Writer failures are rewrapped with a description of the value, its runtime type and
            // the writer path.
            throw new JsonSerializationException(
                string.Format(ogpkt(5348), StringHelper.Describe<object>(value), value?.GetType(), writer.Path), ex);
        }
    }

    #region Inheritors

    /// <inheritdoc cref="JsonConverter.ReadJson(JsonReader, Type, object, JsonSerializer)"/>
    public abstract object Read(JsonReader reader, Type type, object existing, JsonSerializer serializer);

    /// <inheritdoc cref="JsonConverter.WriteJson(JsonWriter, object, JsonSerializer)"/>
    public abstract void Write(JsonWriter writer, object value, JsonSerializer serializer);

    #endregion Inheritors
}

/// <summary>
/// Represents a convertor to and from <typeparamref name="T"/>.
/// </summary>
/// <typeparam name="T">The source type.</typeparam>
internal abstract class ObjectConverter<T> : ObjectConverter
{
    /// <inheritdoc cref="JsonConverter.CanConvert(Type)"/>
    public sealed override bool CanConvert(Type type) => typeof(T) == type;

    /// <inheritdoc cref="JsonConverter.ReadJson(JsonReader, Type, object, JsonSerializer)"/>
    public sealed override object Read(JsonReader reader, Type type, object existing, JsonSerializer serializer) =>
        Read(reader, type, serializer);

    /// <inheritdoc cref="JsonConverter.WriteJson(JsonWriter, object, JsonSerializer)"/>
    public sealed override void Write(JsonWriter writer, object value, JsonSerializer serializer) =>
        Write(writer, (T)value, serializer);

    #region Inheritors

    /// <summary>
    /// Reads a new <typeparamref name="T"/>.
    /// </summary>
    public abstract T Read(JsonReader reader, Type type, JsonSerializer serializer);

    /// <summary>
    /// Writes a <typeparamref name="T"/>.
    /// </summary>
    public abstract void Write(JsonWriter writer, T value, JsonSerializer serializer);

    #endregion Inheritors
}
