/*
 * A clock delegate returning the current time, which RsJwt calls to check token expiry.
 */
using System;

namespace MyE911.Utilities
{
    public delegate DateTime NewDateUtil();
}
