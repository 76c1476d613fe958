/*
 * Holds build and product description strings as public constants that other code can read without
 * creating an instance.
 */
using System;

namespace Talvivel
{
  public class Version
  {
    public const string PRODUCT_VERSION = "7.02.6145";
    public const string BUILD_DATE = "Oct  9 2013";
    public const string BUILD_TIME = "09:48:59";
    public const string COMPANY_NAME = "TalviVel, A Dalvetia Company";
    public const string PRODUCT_NAME = "TalviVel Software Director";
    /// <summary>
    /// Starts with a space, so it can be appended to another string without adding a separator.
    /// </summary>
    public const string PROCESS_TYPE = " (64-bit)";
    public const string COPYRIGHT_TEXT = "Copyright 2013 TalviVel Inc.";
    public Version()
    {
    }
  }
}
