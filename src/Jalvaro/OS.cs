/*
 * Classifies the running Windows from Environment.OSVersion into an OSName, working it out on the
 * first read of Name and caching it in a static field, and separately checks the build number
 * against the Acrylic threshold.
 */
using System;

namespace Jalvaro
{
	public static class OS
	{
        /// <summary>
        /// Unknown, the enum's zero default, marks the value as not yet computed; the field is not
        /// synchronized, so concurrent first reads may each compute it, always to the same result.
        /// </summary>
        private static OSName m_Name;
		public static OSName Name
		{
            get
            {
                if (m_Name == OSName.Unknown)
                {
                    OperatingSystem os = Environment.OSVersion;

                    // Any major version below 6 maps to Past, and any above 10 maps to Future.
                    if (os.Version.Major < 6)
                    {
                        m_Name = OSName.Past;
                    }
                    else if (os.Version.Major == 10)
                    {
                        // On major 10 the build picks the release: any build above 17763 is
                        // Future, exactly 17763 is October2018Update, 10.0.16299 lands on
                        // FallCreatorsUpdate, and anything below 10586 is plain Windows10.
                        if (os.Version.Build > 17763)
                        {
                            m_Name = OSName.Future;
                        }
                        else if (os.Version.Build >= 17763)
                        {
                            m_Name = OSName.Windows10October2018Update;
                        }
                        else if (os.Version.Build >= 17134)
                        {
                            m_Name = OSName.Windows10April2018Update;
                        }
                        else if (os.Version.Build >= 16299)
                        {
                            m_Name = OSName.Windows10FallCreatorsUpdate;
                        }
                        else if (os.Version.Build >= 15063)
                        {
                            m_Name = OSName.Windows10CreatorsUpdate;
                        }
                        else if (os.Version.Build >= 14393)
                        {
                            m_Name = OSName.Windows10AnniversaryUpdate;
                        }
                        else if (os.Version.Build >= 10586)
                        {
                            m_Name = OSName.Windows10NovemberUpdate;
                        }
                        else
                        {
                            m_Name = OSName.Windows10;
                        }
                    }
                    else if (os.Version.Major > 10)
                    {
                        m_Name = OSName.Future;
                    }
                    else
                    {
                        // Majors 6 to 9 are told apart only by minor: 6.1 gives Windows7, and any
                        // minor of 3 or more gives Windows81.
                        switch (os.Version.Minor)
                        {
                            case 0:
                                m_Name = OSName.WindowsVista;
                                break;
                            case 1:
                                m_Name = OSName.Windows7;
                                break;
                            case 2:
                                m_Name = OSName.Windows8;
                                break;
                            default:
                                m_Name = OSName.Windows81;
                                break;
                        }
                    }
                }

                return m_Name;
            }
        }

        public static bool HasAcrylic
        {
            // Reads the raw build number on every call, without caching and without looking at the
            // major version.
            get { return Environment.OSVersion.Version.Build >= 17063; }
        }
    }
}
