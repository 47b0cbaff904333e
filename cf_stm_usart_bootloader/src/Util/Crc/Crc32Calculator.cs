/*
 * Computes a 32-bit CRC one 32-bit word at a time, keeping a running value between calls until
 * Reset puts it back to the initial value. The abstract base runs a fixed pipeline in Calculate:
 * optional bit reversal and half-word swap of the input, an optional XOR with the running value,
 * 32 MSB-first shift steps with the polynomial, then optional reversal, swap and XOR on the
 * output. The subclass turns off every optional step except the input XOR and uses polynomial
 * 0x04C11DB7 with the default start value 0xFFFFFFFF. Words must be fed in order.
 */
namespace cf_stm_usart_bootloader.Util.Crc
{
    public abstract class Crc32Calculator
    {
        private uint _initialValue;
        private uint _currentCrc;

        protected abstract uint GetPolynomial();
        protected abstract bool PerformBitReversalOnInput();
        protected abstract bool ShiftWordsOnInput();
        protected abstract bool PerformBitReversalOnOutput();
        protected abstract bool ShiftWordsOnOutput();
        protected abstract bool XorInputWithCurrentValue();
        protected abstract bool XorOutputWithInitialValue();

        public Crc32Calculator() : this(0xffffffff)
        { }

        public Crc32Calculator(uint initialValue)
        {
            _initialValue = initialValue;
            this.Reset();
        }

        public void Reset()
        {
            _currentCrc = _initialValue;
        }

        /// <summary>
        /// The byte is widened to a full 32-bit word, so 0xAB goes through all 32 shift steps as
        /// 0x000000AB.
        /// </summary>
        public uint Calculate(byte value)
        {
            return Calculate((uint) value);
        }

        /// <summary>
        /// Moves bit i to bit 31 - i, e.g. 0x00000001 becomes 0x80000000.
        /// </summary>
        private uint ReverseBits(uint originalValue)
        {
            uint outValue = 0;

            for (int i = 0; i < 32; i++) 
            {
                if ((originalValue & (1 << i)) != 0) 
                {
                    outValue |= (uint) (1 << (31 - i));
                }
            }

            return outValue;
        }

        private uint ShiftWords(uint orignalValue)
        {
            // Swaps the two 16-bit halves, e.g. 0x12345678 becomes 0x56781234.
            return (orignalValue & 0x0000ffff) << 16 | (orignalValue & 0xffff0000) >> 16;
        }

        public uint Calculate(uint value)
        {
            if (PerformBitReversalOnInput())
            {
                value = ReverseBits(value);
            }
            if (ShiftWordsOnInput())
            {
                value = ShiftWords(value);
            }
            if (XorInputWithCurrentValue())
            {
                value = _currentCrc ^ value;
            }

            _currentCrc = value;

            uint crc = _currentCrc;
            
            // Shifts out all 32 bits MSB first, XORing in the polynomial whenever the bit shifted
            // out was set.
            for (int bit = 0; bit < 32; bit++)
            {
                if ((crc & 0x80000000) != 0)
                {
                    crc = (crc << 1) ^ GetPolynomial();
                }
                else
                {
                    crc = crc << 1;
                }
            }

            _currentCrc = crc;

            if (PerformBitReversalOnOutput())
            {
                _currentCrc = ReverseBits(_currentCrc);
            }
            if (ShiftWordsOnOutput())
            {
                _currentCrc = ShiftWords(_currentCrc);
            }

            // The output steps change the stored running value itself, so the next Calculate
            // continues from the post-processed result.
            _currentCrc = XorOutputWithInitialValue() ? _currentCrc ^ _initialValue : _currentCrc;

            return _currentCrc;
        }
    }

    public class Stm32Crc32Calculator : Crc32Calculator
    {
        protected override uint GetPolynomial()
        {
            return 0x04C11DB7;
        }

        protected override bool PerformBitReversalOnInput()
        {
            return false;
        }

        protected override bool PerformBitReversalOnOutput()
        {
            return false;
        }

        protected override bool ShiftWordsOnInput()
        {
            return false;
        }

        protected override bool ShiftWordsOnOutput()
        {
            return false;
        }

        protected override bool XorInputWithCurrentValue()
        {
            return true;
        }

        protected override bool XorOutputWithInitialValue()
        {
            return false;
        }
    }
}
