
/*
 * Enumerates two API scopes: Internal and External.
 */
using Microsoft.AspNetCore.Mvc;

namespace Dorrevio.Net.Services.Attributes
{
    public enum APIScope
    {
        Internal,
        External

    };
}
