using System;
using System.Xml;

namespace Integrator.lowLevel
{
    /// <summary>
    /// Ids of the requests in the EM261 XML; each value is the id itself.
    /// </summary>
    enum em261Nums
    {
        req_303 = 303, req_304 = 304,
        req_331 = 331, req_332 = 332, req_333 = 333, req_334 = 334, req_335 = 335, req_336 = 336,
        req_338 = 338, req_339 = 339, req_340 = 340, req_341 = 341, req_342 = 342, req_343 = 343, req_344 = 344, req_345 = 345,
        req_347 = 347, req_348 = 348, req_349 = 349, req_350 = 350, req_351 = 351, req_352 = 352,
        req_355 = 355, req_356 = 356, req_357 = 357, req_358 = 358, req_359 = 359, req_360 = 360, req_361 = 361, req_362 = 362,
        req_364 = 364, req_365 = 365, req_366 = 366, req_367 = 367, req_368 = 368, req_369 = 369,
        req_372 = 372, req_373 = 373, req_374 = 374, req_375 = 375, req_376 = 376, req_377 = 377, req_378 = 378,
        req_379 = 379, req_380 = 380, req_381 = 381, req_382 = 382, req_392 = 392
    }

    /// <summary>
    /// Input registers of the EM261: KMO is the diagnostic word, whose bit 9 shows that zeroing
    /// runs.
    /// </summary>
    enum EM261Reg
    {
        KMO = 0
    }

    /// <summary>
    /// Версия отображения прибора ЭМ261k 2.3: карта 2.2, доступ к отдельным байтам регистров и
    /// проверка версии карты памяти.
    /// </summary>
    class EM261k_23 : EM261_22
    {
        /// <summary>
        /// Version of the memory card, read once after connecting.
        /// </summary>
        protected uint cardVersion;

        public EM261k_23()
        {
            // The map of this version reaches the archive registers (holding 578-587, input 74-77).
            numberOfHoldRegisters = 600;
            numberOfInputRegisters = 80;
            registrMapper = new EM_261_23_Mapper();
        }

        public override void InitCard(XmlNode devNode)
        {
            base.InitCard(devNode);
            AdditionInit();
        }

        /// <summary>
        /// Start-up work of later versions, after the card is built.
        /// </summary>
        protected virtual void AdditionInit()
        {
        }

        /// <summary>
        /// Byte index (0 to 3) of the first register range.
        /// </summary>
        protected object GetByteValue(s_registr[] regs, int index)
        {
            return GetByteValue(regs[0], index);
        }

        /// <summary>
        /// Read-modify-write of one byte of the first register range.
        /// </summary>
        protected void SetByteValue(s_registr[] regs, int index, byte value)
        {
            setByteValueForRegister(regs, SetByteValue(regs[0], index, value));
        }

        /// <summary>
        /// Reply to the card-version request: address, function, byte count, two registers.
        /// The replies go back to the register cache afterwards.
        /// </summary>
        protected void CheckCardVersion(byte[] data)
        {
            if (data != null && data.Length >= 9 && data[1] == (byte)e_type_func.READHOLD)
            {
                cardVersion = (uint)(data[5] << 24 | data[6] << 16 | data[3] << 8 | data[4]);
            }
            _outparcel.SetReceiver(_answer.parceIt);
        }

        protected void CheckCardVersion(object sender, EventArgs e)
        {
            DeleteHandlerUpdate(CheckCardVersion);
            Singleton_Logs.GetInstance().AddEvent("Версия карты памяти: " + cardVersion);
        }
    }
}
