/*
 * Builds a NewDateUtil whose clock reads the local DateTime.Now.
 */
using System;

namespace MyE911.Utilities;

public static class NewDateUtilFactory {
    
    public static NewDateUtil Init() {
        return new NewDateUtil(() => DateTime.Now);
    }

}
