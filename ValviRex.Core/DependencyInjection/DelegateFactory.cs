using System;

namespace ValviRex.Core.DependencyInjection;

/// <summary>
/// Wraps a <see cref="IFactory{T}"/> around a <see cref="Func{TResult}"/>.
/// </summary>
/// <typeparam name="T">The created type.</typeparam>
internal class DelegateFactory<T> : IFactory<T>
{
    /// <summary>
    /// The creator delegate.
    /// </summary>
    private readonly Func<T> creator;

    /// <summary>
    /// Initializes a new instance of the <see cref="DelegateFactory{T}"/> class.
    /// </summary>
    /// <param name="creator">The <see cref="IFactory{T}.Create"/> implementation.</param>
    public DelegateFactory(Func<T> creator) => this.creator = creator;

    #region IFactory

    /// <inheritdoc cref="IFactory{T}.Create()"/>
    public T Create() => creator.Invoke();

    #endregion IFactory
}
