using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace UploadFTP
{
    public class HardDrive
    {
        private string model; // Жесткий диск (модель)
        private string type; // Тип интерфейса
        private string serialNo; // Серийный номер

        public string Model
        {
            get
            {
                return model;
            }
            set
            {
                model = value;
            }
        }
        public string Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }
        public string SerialNo
        {
            get
            {
                return serialNo;
            }
            set
            {
                serialNo = value;
            }
        }

        // Метод возвращает список жестких дисков с их параметрами
        // 05 - HDD list generating
        public static List<HardDrive> GenerateHDDList()
        {
            List<HardDrive> list = new List<HardDrive>();
            try
            {
                ManagementObjectSearcher hddModelSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                HardDrive hdd;
                foreach (ManagementObject drive in hddModelSearcher.Get()) // Индексы жестких дисков по порядку
                {
                    hdd = new HardDrive();
                    hdd.Model = drive["Model"].ToString();
                    hdd.Type = drive["InterfaceType"].ToString();
                    list.Add(hdd);
                }

                ManagementObjectSearcher hddSnSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
                HardDrive currHdd;
                int k = 0;
                foreach (ManagementObject mediaInfo in hddSnSearcher.Get()) // Индексы по порядку, совпадающие с жесткими дисками. Отделены от основной информации потому что свалены в рандомный порядок и не совпадение индексов или их отсутствие приводит к ошибкам
                {
                    if (k >= list.Count) // Защита начинается здесь
                        break;
                    currHdd = list[k];
                    if (mediaInfo["SerialNumber"] == null)
                        currHdd.SerialNo = "None";
                    else
                        currHdd.SerialNo = mediaInfo["SerialNumber"].ToString();
                    ++k;
                }
            }
            catch (Exception e)
            {
                MainWindow.ErrorReport("#05", "HDD list generating error: " + e.Message, true);
            }
            return list;
        }
    }
}
