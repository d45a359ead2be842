/*
 * Exception whose message puts a fixed heading line before the caller's text.
 */
using System;

namespace Gauss
{
    public class GaussSolutionNotFound: Exception
    {
        public GaussSolutionNotFound(string msg)
            : base("Решение не может быть найдено: \r\n" + msg)
        {

        }
    }
}
